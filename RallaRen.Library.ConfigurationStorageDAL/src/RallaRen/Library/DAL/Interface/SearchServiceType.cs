namespace RallaRen.Library.DAL.Interface
{
    /// <summary>
    /// The search service a farm is configured for, stored as a number in the configuration
    /// database. Callers name the same service in more than one way; those names share its value.
    /// </summary>
    public enum SearchServiceType
    {
        None = 0,
        Ssa = 1,
        Fast = 2,
        BASearch = 3,
        GoogleSearchAppliance = 4,
        NoType = None,
        SSA = Ssa,
        Sharepoint2010 = Ssa,
        SharePoint2007 = Ssa,
        FastSearch = Fast,
        FASTP = Fast
    }
}
