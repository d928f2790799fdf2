namespace RallaRen.Longitude.Logging.SharePoint
{
    /// <summary>
    /// The part of the web front end a logger belongs to; it names the log category.
    /// </summary>
    public enum LongitudeServiceType
    {
        Main,
        Search,
        WFE
    }
}
