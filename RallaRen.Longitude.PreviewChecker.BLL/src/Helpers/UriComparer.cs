/*
 * Finds where a requested URI appears in a piece of text and reports which form matched. GetMatch
 * tries looser and looser forms in a fixed order and returns on the first hit. The overload that
 * takes a mappings container relabels path-only matches as alternate-mapping matches when the text
 * also contains the cached index URL. FoundByExactMatch tells callers whether a match was one of
 * the full-URI kinds.
 */
using System;
using System.Linq;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using System.Web;

namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    class UriCompareResult
    {
        public string MatchedUri { get; set; }
        public UriMatchType MatchType { get; set; }
    }

    static class UriComparer
    {
        public static UriCompareResult GetMatch(string requestedUri, string stringToSearch)
        {
            var result = new UriCompareResult {MatchType = UriMatchType.None};

            string uri = requestedUri;

            int startIndex;
            // Every search ignores case, and MatchedUri is cut from stringToSearch, so it keeps
            // that text's casing. An empty requestedUri matches at index 0 and is reported as
            // FullUri.
            if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
            {
                result.MatchType = UriMatchType.FullUri;
                result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);

                return result;
            }

            uri = HttpUtility.UrlEncode(requestedUri);
            if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
            {
                result.MatchType = UriMatchType.FullUriEncoded;
                result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);

                return result;
            }

            // A match on the decoded form is still reported as FullUriEncoded.
            uri = HttpUtility.UrlDecode(requestedUri);
            if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
            {
                result.MatchType = UriMatchType.FullUriEncoded;
                result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);

                return result;
            }

            try
            {
                // Throws UriFormatException for a string that is not an absolute URI. The catch
                // below turns that into a result with MatchType None.
                string pathAndQuery = UriHelper.GetPathAndQueryWithoutEncoding(requestedUri);

                if (!requestedUri.Contains("%3a"))
                {
                    uri = pathAndQuery;
                    if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        result.MatchType = UriMatchType.PathAndQuery;
                        result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);
                        return result;
                    }
                }

                uri = HttpUtility.UrlEncode(pathAndQuery);
                if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
                {
                    result.MatchType = UriMatchType.PathAndQueryEncoded;
                    result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);
                    return result;
                }

                // As above, a match on the decoded path is reported as PathAndQueryEncoded.
                uri = HttpUtility.UrlDecode(pathAndQuery);
                if (0 <= (startIndex = stringToSearch.IndexOf(uri, StringComparison.InvariantCultureIgnoreCase)))
                {
                    result.MatchType = UriMatchType.PathAndQueryEncoded;
                    result.MatchedUri = stringToSearch.Substring(startIndex, uri.Length);
                    return result;
                }
            }
            catch (UriFormatException)
            {
                // not a URL
            }

            return result;
        }

        /// <summary>
        /// True for both full-URI kinds, including a decoded full-URI match reported as
        /// FullUriEncoded.
        /// </summary>
        public static bool FoundByExactMatch(UriMatchType matchType)
        {
            return matchType == UriMatchType.FullUri
                   || matchType == UriMatchType.FullUriEncoded;
        }

        public static UriCompareResult GetMatch(string requestedUri, string stringToSearch, IAlternateUrlMappingsContainer mappingsContainer)
        {
            UriCompareResult reference = GetMatch(requestedUri, stringToSearch);

            // A full-URI match or no match keeps its type. Only path-and-query kinds are
            // relabelled, and only when the text contains the index URL cached for requestedUri.
            if (mappingsContainer != null)
            {
                if (mappingsContainer.IsStringContainsIndexUrl(requestedUri, stringToSearch))
                {
                    switch (reference.MatchType)
                    {
                        case UriMatchType.PathAndQuery:
                            reference.MatchType = UriMatchType.AamMatch;
                            break;
                        case UriMatchType.PathAndQueryEncoded:
                            reference.MatchType = UriMatchType.AamMatchEncoded;
                            break;
                    }
                }
            }

            return reference;
        }

    }
}
