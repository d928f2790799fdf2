// Stand-in for SharePoint's regional settings, SPWeb.GetFileOrFolderObject and the search
// administration's SearchContext (SharePoint server object model), as the preview services' search
// part (RallaRen.LongitudePreviewServices.Search) calls them.
namespace Microsoft.SharePoint
{
    public class SPRegionalSettings
    {
        public SPRegionalSettings(SPWeb web)
        {
            LocaleId = web != null ? web.LocaleId : 1033u;
        }

        public uint LocaleId { get; set; }
    }

    public partial class SPWeb
    {
        /// <summary>The web's locale (LCID); 1033 (English, United States) unless set.</summary>
        public uint LocaleId { get; set; } = 1033u;

        public object GetFileOrFolderObject(string strUrl)
        {
            return Files[strUrl];
        }
    }

    public partial class SPContext
    {
        public SPRegionalSettings RegionalSettings => new SPRegionalSettings(Web);
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    /// <summary>The search service application of the current request; set by the host.</summary>
    public class SearchContext
    {
        public static SearchContext Current { get; set; }

        public string Name { get; set; }
    }
}
