// Stand-in for Microsoft.SharePoint.SPSite (SharePoint server object model): a site collection.
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPSite
    {
        public SPSite(SPWeb rootWeb, SPWebApplication webApplication)
        {
            RootWeb = rootWeb;
            WebApplication = webApplication;
        }

        public SPWeb RootWeb { get; private set; }

        public SPWebApplication WebApplication { get; private set; }
    }
}
