// Stand-in for Microsoft.SharePoint.SPContext (SharePoint server object model): the request's site.
namespace Microsoft.SharePoint
{
    public partial class SPContext
    {
        public SPContext(SPSite site)
        {
            Site = site;
        }

        /// <summary>Set by the host for the current request.</summary>
        public static SPContext Current { get; set; }

        public SPSite Site { get; private set; }
    }
}
