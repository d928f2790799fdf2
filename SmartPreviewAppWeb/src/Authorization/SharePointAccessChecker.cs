/*
 * Answers access and metadata questions by running SharePoint search as the calling user: a path
 * counts as accessible when search, under that user's access token, returns it.
 * Util.BuildQueryText turns the paths into query texts, and each text becomes a KeywordQuery
 * against the configured result source. All queries go in one batch, and only RelevantResults
 * tables are kept. CheckUserAccess flattens the rows into path strings, retrying with a fresh
 * client context while nothing comes back; GetMetadataBatch maps each returned path to the
 * requested properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using SmartPreview.Common;
using SmartPreview.Common.Utils;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Utilities;
using Utils = SmartPreview.Common.Utils.Util;

namespace SmartPreviewAppWeb.Authorization
{
    public class SharePointAccessChecker : IAccessChecker, IMetadataProvider
    {
        private readonly string _sourcename;
        private readonly string _sourcelevel;
        private ClientContext _clientContext;
        private SecurityContext _securityContext;

        public SharePointAccessChecker(SecurityContext securityContext, string sourcename, string sourcelevel)
        {
            _sourcename = sourcename;
            _sourcelevel = sourcelevel;
            // This is null when the security context lacks a token, app host or SharePoint URL;
            // CheckUserAccess then returns null instead of querying.
            _clientContext = GetClientContext(securityContext);
            _securityContext = securityContext;
        }

        public IEnumerable<string> CheckUserAccess(string[] documentpath)
        {
            if (_clientContext == null) return null;
            var results = GetResults(documentpath);

            var max_retry = AuthorizationManager.NrOfRetries;
            // An empty answer is retried just like a failed one, with a new client context each
            // time. So up to NrOfRetries + 1 = 6 searches run before an empty list is returned.
            while ((results == null || results.Count == 0) && max_retry > 0)
            {
                SmartPreviewLogger.Info(
                    $"[AuthorizationManager][CheckUserAccess] Failed to valide user acces: {max_retry.ToString()} attempts left.");

                max_retry--;
                _clientContext = GetClientContext(_securityContext);

                if (_clientContext == null) return null;

                results = GetResults(documentpath);
            }

            return ConvertResponse(results);
        }

        /// <summary>
        /// A row without Path is skipped even if it has crawl URLs. Otherwise each non-blank value
        /// of Path, escbasecrawlurl and escbase_crawlurl is added, so one document can give up to
        /// three strings. Convert.ToString turns a missing value into an empty string, which is
        /// then skipped.
        /// </summary>
        public static IEnumerable<string> ConvertResponse(List<ResultTable> responses)
        {
            var returnValue = new List<string>();

            if (responses == null || responses.Count == 0)
            {
                return returnValue;
            }

            foreach (var response in responses)
            {
                foreach (IDictionary<string, object> row in response.ResultRows)
                {
                    row.TryGetValue("Path", out var path);
                    row.TryGetValue("escbasecrawlurl", out var crawl);
                    row.TryGetValue("escbase_crawlurl", out var crawl_secondary_profile);

                    if (path == null) continue;
                    var pathString = Convert.ToString(path);
                    var crawlString = Convert.ToString(crawl);
                    var crawlStringSecondaryAccont = Convert.ToString(crawl_secondary_profile);

                    if (!string.IsNullOrWhiteSpace(pathString))
                    {
                        returnValue.Add(pathString);
                    }

                    if (!string.IsNullOrWhiteSpace(crawlString))
                    {
                        returnValue.Add(crawlString);
                    }

                    if (!string.IsNullOrWhiteSpace(crawlStringSecondaryAccont))
                    {
                        returnValue.Add(crawlStringSecondaryAccont);
                    }
                }
            }

            return returnValue;
        }

        public static KeywordQuery BuildQuery(ClientContext context, string sourcename, string sourcelevel,
            string queryText)
        {
            var keywordQuery = new KeywordQuery(context);
            keywordQuery.Properties["SourceName"] = sourcename;
            // Trim strips whitespace from the configured source level, and a null level throws
            // here.
            keywordQuery.Properties["SourceLevel"] = sourcelevel.Trim();
            // These three properties are the ones ConvertResponse and GetMetadataBatch read as
            // document paths.
            keywordQuery.SelectProperties.Add("Path");
            keywordQuery.SelectProperties.Add("escbasecrawlurl");
            keywordQuery.SelectProperties.Add("escbase_crawlurl");
            keywordQuery.QueryText = queryText;
            return keywordQuery;
        }

        public static List<ResultTable> GetRevelantResults(IDictionary<string, ResultTableCollection> results)
        {
            // Null input gives null output, and tables of any other type are dropped.
            if (results == null) return null;

            var resultrows = new List<ResultTable>();
            foreach (var resultTableCollection in results)
            {
                foreach (var resultTable in resultTableCollection.Value)
                {
                    if (string.Compare(resultTable.TableType, "RelevantResults",
                            StringComparison.InvariantCultureIgnoreCase) == 0)
                        resultrows.Add(resultTable);
                }
            }

            return resultrows;
        }

        public static ClientContext GetClientContext(SecurityContext securityContext)
        {
            if (securityContext == null || string.IsNullOrEmpty(securityContext.ContextToken) ||
                string.IsNullOrEmpty(securityContext.AppHostUrl) ||
                string.IsNullOrEmpty(securityContext.SharepointUrl))
                return null;

            // Reading AccessToken can run SecurityContext.EnsureToken, which requests an access
            // token through TokenHelper.
            return TokenHelper.GetClientContextWithAccessToken(securityContext.SharepointUrl, securityContext.AccessToken);
        }

        public bool IsAdmin(string accessToken)
        {
            // The accessToken argument isn't used. The answer comes from the current user of this
            // checker's client context, loaded in one round trip.
            var ownerWeb = _clientContext.Web;
            _clientContext.Load(ownerWeb, w => w.CurrentUser);
            _clientContext.ExecuteQuery();
            return _clientContext.Web.CurrentUser.IsSiteAdmin;
        }

        public bool IsTokenValid(string accessToken)
        {
            return true;
        }

        public List<ResultTable> GetResults(string[] documentPaths)
        {
            var keywordQueries = new List<KeywordQuery>();
            var queryIds = new List<string>();
            // BuildQueryText may split the paths into several query texts; each becomes its own
            // KeywordQuery with a fresh GUID as its id.
            var queryPair = Utils.BuildQueryText(documentPaths);

            foreach (var query in queryPair)
            {
                var keywordQuery = BuildQuery(_clientContext, _sourcename, _sourcelevel, query);
                keywordQueries.Add(keywordQuery);
                queryIds.Add(Guid.NewGuid().ToString());
            }

            var searchManager = new SearchExecutor(_clientContext);

            // ExecuteQueries only queues the batch. The results are filled in once TryExecuteQuery
            // sends it, which is why Value is read after that call.
            var qryResults = searchManager.ExecuteQueries(queryIds.ToArray(), keywordQueries.ToArray(), false);
            _clientContext.TryExecuteQuery();

            return GetRevelantResults(qryResults.Value);
        }

        public Dictionary<string, Dictionary<string, object>> GetMetadataBatch(string[] documentPaths,
            string[] requestedProperties)
        {
            SmartPreviewLogger.Debug(
                "[GetMetadataBatch] Method called with arguments: documentPaths: [{0}], requestedProperties: [{1}].",
                string.Join(", ", documentPaths),
                string.Join(", ", requestedProperties));

            // Path properties come first in this list, so a row's dictionary is registered under
            // its paths before the requested properties are filled into that same instance.
            var baseProperties = new List<string> { "Path", "escbasecrawlurl", "escbase_crawlurl" };
            baseProperties.AddRange(requestedProperties);
            var searchResults = GetResults(documentPaths);

            SmartPreviewLogger.Debug("[GetMetadataBatch] Search returned {0} results.", searchResults.Count);
            Dictionary<string, Dictionary<string, object>> output = new Dictionary<string, Dictionary<string, object>>();

            foreach (ResultTable searchResult in searchResults)
            {
                foreach (IDictionary<string, object> resultRow in searchResult.ResultRows)
                {
                    Dictionary<string, object> searchResultMetadata = new Dictionary<string, object>();
                    foreach (string propertyName in baseProperties)
                    {
                        resultRow.TryGetValue(propertyName, out var value);

                        // Every non-empty path value of a row maps to the same dictionary. For a
                        // row with Path p and escbasecrawlurl c, output[p] and output[c] share one
                        // entry, and a later row with the same path replaces it.
                        if (propertyName == "Path" || propertyName == "escbasecrawlurl" || propertyName == "escbase_crawlurl")
                        {
                            var path_value = Convert.ToString(value);

                            if (!string.IsNullOrEmpty(path_value))
                            {
                                SmartPreviewLogger.Debug("[GetMetadataBatch] Metadata dictionary added to document with path '{0}'.", path_value);
                                output[path_value] = searchResultMetadata;
                            }
                        }
                        else
                        {
                            // A requested property missing from the row is stored with a null
                            // value, since TryGetValue sets value to null.
                            searchResultMetadata[propertyName] = value;
                        }
                    }
                }
            }
            return output;
        }
    }
}
