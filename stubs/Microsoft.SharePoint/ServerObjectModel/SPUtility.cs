// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): URL helpers of
// Microsoft.SharePoint.Utilities and the base page of the _layouts pages.
using System;

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        public const string SiteRelativeUrlPrefix = "~sitecollection/";

        /// <summary>Resolves "~sitecollection/" against the current site collection and "~site/" against the current web.</summary>
        public static string GetServerRelativeUrlFromPrefixedUrl(string url)
        {
            if (url.StartsWith(SiteRelativeUrlPrefix, StringComparison.OrdinalIgnoreCase))
                return Combine(SPContext.Current.Site.ServerRelativeUrl, url.Substring(SiteRelativeUrlPrefix.Length));
            if (url.StartsWith("~site/", StringComparison.OrdinalIgnoreCase))
                return Combine(new Uri(SPContext.Current.Web.Url).AbsolutePath, url.Substring("~site/".Length));
            return url;
        }

        private static string Combine(string basePath, string rest) => basePath.TrimEnd('/') + "/" + rest;
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}
