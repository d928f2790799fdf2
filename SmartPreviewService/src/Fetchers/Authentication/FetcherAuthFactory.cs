/*
 * Picks the IAuthentication implementation for an OAuth callback by searching the raw query string
 * for marker substrings in order: the two NetDocs domains first, then "egnyte.com",
 * "iManageFetcher" and "SmartKnowledge".
 */
using System.Web;

namespace SmartPreviewService.Fetchers.Authentication
{
    public static class FetcherAuthFactory
    {
        public static IAuthentication Create(HttpContext request)
        {
            string requestString = request.Request.QueryString.ToString();

            if (requestString.Contains(".netdocuments.com") || requestString.Contains(".netvoyage.com"))
            {
                return new NetDocsAuthentication(request);
            }
            else
            {
                if (requestString.Contains("egnyte.com"))
                    return new EgnyteAuthentication(request);
                else if (requestString.Contains("iManageFetcher"))
                    return new IManageAuthentication(request);
                else if (requestString.Contains("SmartKnowledge"))
                    return new AzureADAuthentication(request);
            }

            // Returned when no marker matches; callers must handle null.
            return null;
        }
    }
}
