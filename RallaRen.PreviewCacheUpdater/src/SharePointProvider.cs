/*
 * Looks up documents through SharePoint search and maps each found path to its crawl address.
 * RunQuery opens the site collection, gets the search service proxy and has
 * QueryBuilder.BuildQueries turn the requested paths into query texts bounded by maxQueryLength.
 * It then runs those queries one after another through RunQueryAndAddResultsToSet. That method
 * pages through each query's relevant results and writes into one dictionary shared by all
 * queries, so a later query can overwrite an entry from an earlier one.
 */
using System.Collections.Generic;
using RallaRen.PreviewCacheUpdater.Logging;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using Microsoft.SharePoint;
using System.Linq;
using System.Data;

namespace RallaRen.PreviewCacheUpdater
{
    public static class SharePointProvider
    {
        /// <summary>
        /// Returns a map from each found path to its non-empty crawl address; documents not found
        /// by search are absent and stay unchanged.
        /// </summary>
        public static Dictionary<string, string> RunQuery(
            string siteCollectionAddress,
            List<string> requestedDocumentPaths,
            int maxQueryLength,
            string pathPropertyName,
            string escbasecrawlurlPropertyName
            )
        {
            var documentPaths = new Dictionary<string, string>();

            // The proxy and every query are used only inside this block, before the site is
            // disposed; the filled dictionary is returned after disposal.
            using (var site = new SPSite(siteCollectionAddress))
            {
                var proxy = SearchServiceApplicationProxy.GetProxy(SPServiceContext.GetContext(site));

                var queries = QueryBuilder.BuildQueries(maxQueryLength, requestedDocumentPaths, pathPropertyName);

                ExceptionManager.LogInfo($"Running {queries.Count} queries in SharePoint on site {siteCollectionAddress}.");
                ExceptionManager.LogInfo($"Will search for documents by {pathPropertyName} property and will keep only the ones with valid {escbasecrawlurlPropertyName} property.");

                // Used only for log numbering; the pre-increment makes the first query log as
                // number 1.
                int queryNumber = 0;
                foreach (var query in queries)
                {
                    ExceptionManager.LogInfo($"Running query number {++queryNumber} in SharePoint");
                    RunQueryAndAddResultsToSet(proxy, query, documentPaths, pathPropertyName, escbasecrawlurlPropertyName);
                }

                ExceptionManager.LogInfo($"Total number of documents with valid {escbasecrawlurlPropertyName} found: {documentPaths.Count}");
            }

            return documentPaths;
        }

        private static void RunQueryAndAddResultsToSet(
                SearchServiceApplicationProxy proxy,
                string queryText,
                Dictionary<string, string> documentPaths,
                string pathPropertyName,
                string escbasecrawlurlPropertyName)
        {
            var query = new KeywordQuery(proxy)
            {
                QueryText = queryText
            };

            // Rows are kept only when their columns include both property names, so both are
            // requested here.
            query.SelectProperties.Add(pathPropertyName);
            query.SelectProperties.Add(escbasecrawlurlPropertyName);

            var executor = new SearchExecutor();
            int tableCounter = 0;
            // Each pass runs the query from StartRow, sums the rows of all relevant tables and
            // advances StartRow by that sum; a page with zero rows ends the loop. Example: pages
            // of 500, 500 and 120 rows move StartRow to 500, 1000 and 1120, and the fourth call
            // returns 0 rows.
            int pageRowCount;
            do
            {
                // Reset every page so the exit test sees only this page's rows.
                pageRowCount = 0;
                var relevantResultTables = executor.ExecuteQuery(query)
                   .Filter("TableType", KnownTableTypes.RelevantResults);

                // No relevant results table means the query adds nothing to the map.
                if (relevantResultTables == null)
                {
                    return;
                }

                foreach (ResultTable resultTable in relevantResultTables)
                {
                    pageRowCount += resultTable.RowCount;
                    foreach (DataRow row in resultTable.ResultRows)
                    {
                        // Maps each column name to this row's value; a DBNull crawl address turns
                        // into an empty string through ToString and is skipped below.
                        var resultDictionary = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
                        if (resultDictionary.ContainsKey(pathPropertyName) && resultDictionary.ContainsKey(escbasecrawlurlPropertyName))
                        {
                            var currentPath = resultDictionary[pathPropertyName].ToString();
                            var currentEscbaseCrawlUrl = resultDictionary[escbasecrawlurlPropertyName].ToString();

                            if (!string.IsNullOrEmpty(currentEscbaseCrawlUrl))
                            {
                                // A path returned more than once keeps the last crawl address seen.
                                documentPaths[currentPath] = currentEscbaseCrawlUrl;
                            }
                        }
                    }
                    // The count is cumulative across all tables and queries, not per table.
                    ExceptionManager.LogInfo($"RelevantResults table {++tableCounter} contained {documentPaths.Count} results.");
                }

                query.StartRow += pageRowCount;
            }
            while (pageRowCount > 0);
        }
    }
}
