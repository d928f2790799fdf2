/*
 * Fetches document metadata from SharePoint search, either for one document or for many at once.
 * Subclasses supply the KeywordQuery through GetQuery and GetMultiQuery. This base class sets the
 * shared query options, runs the search and turns result rows into serialized PropertyData or
 * DocumentInformation. The single-document path picks the row whose crawl URL or original path
 * equals the requested URI and appends a PublicUrl property. The multi-document path splits the
 * URIs into OR queries kept under about 2048 characters and merges all result rows into one table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RallaRen.DocumentPreview.Common;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.LongitudePreviewServices.PreviewService.Exceptions;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using Microsoft.SharePoint.Administration;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public abstract class PropertyMetadataProvider : IPropertyMetadataProvider
    {
        /// <summary>
        /// Length budget for one batched query string in BuildQueryStrings.
        /// </summary>
        private const int m_KeywordsMaxLen                   = 2048;

        private static ILongitudeLog m_Log = new ASLogManager().GetLogger(typeof(PropertyMetadataProvider));

        /// <summary>
        /// EscapeUri replaces these characters with a percent sign followed by two lowercase hex
        /// digits.
        /// </summary>
        private static char[] EscapeCharacters = new [] {'{', '}', '[', ']', '`', '|' };

        protected abstract Query GetQuery(List<string>           validProperties,
                                           string                 documentUri,
                                           string                 applicationProxyName);

        protected abstract Query GetMultiQuery(List<string>           validProperties,
                                               string                 applicationProxyName);

        /// <summary>
        /// Drops PublicUrl, which ExtractMetadatafields adds itself, and the rating and
        /// review-count properties, comparing case-insensitively, then lower-cases the rest; for
        /// example, ["Title", "Path"] becomes ["title", "path"]. Lower case matters because
        /// FastPropertyMetadataProvider tests for "escbasecrawlurl" with a case-sensitive Contains.
        /// </summary>
        private static List<string> ValidateRequestedManagedProperties(IEnumerable<string> requestedProperties)
        {
            return requestedProperties
                .Where(p => !p.Equals(PropertyNames.PublicUrl, StringComparison.OrdinalIgnoreCase))
                .Where(p => !p.Equals(PropertyNames.DocumentRating, StringComparison.OrdinalIgnoreCase))
                .Where(p => !p.Equals(PropertyNames.NumberOfReviews, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.ToLowerInvariant())
                .ToList();
        }

        /// <summary>
        /// Returns every column of the first row whose escbasecrawlurl or originalpath equals
        /// documentUri exactly, then appends PublicUrl built from searchUri. ExecuteQuery returns a
        /// null collection when no valid properties remain; that leaves the table empty and so ends
        /// in the not-found exception.
        /// </summary>
        private List<PropertyData> ExtractMetadatafields(ResultTableCollection resultsCollection, string documentUri, string searchUri)
        {
            var rawMetadataProperties = new List<PropertyData> ();
            var dataTable = new DataTable();
            var connectorUrl = "escbasecrawlurl";
            var queryUrl = "originalpath";
            var found = false;
            if (resultsCollection != null && resultsCollection.Exists(ResultType.RelevantResults))
            {
                var searchResults = resultsCollection[ResultType.RelevantResults];
                dataTable.Load(searchResults, LoadOption.OverwriteChanges);
            }
            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // The comparison is ordinal and case-sensitive, and a DBNull cell becomes null
                    // through the as cast, so it does not match a non-null URI.
                    if ((dataTable.Columns.Contains(connectorUrl) && row[connectorUrl] as string == documentUri) ||  
                        (dataTable.Columns.Contains(queryUrl) && row[queryUrl] as string == documentUri))
                    {
                        found = true;
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            m_Log.Debug($"Column Name : {column.ColumnName}; Column Value : {row[column]}; Type : {row[column].GetType()}");
                            rawMetadataProperties.Add(CreatePropertyData(column.ColumnName, row[column]));
                        }
                        break;
                    }
                }
            }

            // Before throwing, every row and column is written to the debug log with a 1-based row
            // index, to show what search returned instead.
            if (!found)
            {
                var resultRowIndex = 1;
                foreach (DataRow row in dataTable.Rows)
                {
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        m_Log.Debug($"Result Index : {resultRowIndex}, Column Name : {column.ColumnName}; Column Value : {row[column]}; Type : {row[column].GetType()}");
                    }
                    resultRowIndex++;
                }
                throw new Exception($"Search results for path '{documentUri}' were not found.");
            }

            // new Uri throws for a relative or malformed searchUri, and this happens after the
            // search has already run.
            var publicUri = new Uri(searchUri);
            var pv        = PropertyValue.CreatePropertyValue(publicUri);
            rawMetadataProperties.Add(new PropertyData { Name = PropertyNames.PublicUrl, RawValue = PropertyMetadataUtility.GetBytes(pv.Serialize()) });

            return rawMetadataProperties;
        }

        private static PropertyData CreatePropertyData(string propertyName, object propertyValue)
        {
            var pd = new PropertyData { Name = propertyName };
            var pv = GetPropertyValue(propertyValue);
            pd.RawValue = PropertyMetadataUtility.GetBytes(pv.Serialize());
            return pd;
        }

        /// <summary>
        /// Maps a search cell to a typed PropertyValue by its runtime type. Scalars round-trip
        /// through ToString and Parse, both in the current culture, while arrays are passed through
        /// unchanged. Null becomes an empty string. Any other type, such as a long, is stored as
        /// its ToString text, so 1024L becomes "1024".
        /// </summary>
        private static PropertyValue GetPropertyValue(object objectValue)
        {
            PropertyValue   pv;
            var             value       = objectValue == null ? String.Empty : objectValue.ToString();

            if (objectValue is int)
                pv = PropertyValue.CreatePropertyValue(int.Parse(value));
            else if (objectValue is int[])
                pv = PropertyValue.CreatePropertyValue((int[]) objectValue);
            else if (objectValue is decimal)
                pv = PropertyValue.CreatePropertyValue(decimal.Parse(value));
            else if (objectValue is decimal[])
                pv = PropertyValue.CreatePropertyValue((decimal[]) objectValue);
            else if (objectValue is bool)
                pv = PropertyValue.CreatePropertyValue(bool.Parse(value));
            else if (objectValue is bool[])
                pv = PropertyValue.CreatePropertyValue((bool[]) objectValue);
            else if (objectValue is DateTime)
                pv = PropertyValue.CreatePropertyValue(DateTime.Parse(value));
            else if (objectValue is DateTime[])
                pv = PropertyValue.CreatePropertyValue((DateTime[]) objectValue);
            else if (objectValue is Uri)
                pv = PropertyValue.CreatePropertyValue(new Uri(value));
            else if (objectValue is Uri[])
                pv = PropertyValue.CreatePropertyValue((Uri[]) objectValue);
            else if (objectValue is string[])
            {
                var stringValue = (string[])objectValue;
                m_Log.Debug(String.Join(",", stringValue));
                pv   = PropertyValue.CreatePropertyValue(stringValue);
            }
            else
                pv = PropertyValue.CreatePropertyValue(value);
            return pv;
        }
          
        /// <summary>
        /// Runs the single-document query with fixed options: no duplicate trimming or stemming, a
        /// 10000 ms timeout, only relevant results, and the current culture. Returns null when no
        /// requested property survives filtering. A TimeoutException is wrapped in
        /// PropertyRetrivalTimeOutException, and any other exception in
        /// MetadataPropertiesNotAvailableException.
        /// </summary>
        private ResultTableCollection ExecuteQuery(
            string        documentUri,
            string[]      requestedProperties,
            string        applicationProxyName)
        {
            ResultTableCollection results;
            var culture = CultureInfo.CurrentCulture;

            try
            {
                var validProperties = ValidateRequestedManagedProperties(requestedProperties);
                if (validProperties.Count == 0) return null;

                // The URI is escaped before the subclass sees it, so the subclass's quoting and
                // scheme check work on the escaped text.
                using (var keywordQuery = GetQuery(validProperties, EscapeUri(documentUri), applicationProxyName))
                {
                    // Execute query.
                    keywordQuery.TrimDuplicates            = false;
                    keywordQuery.EnableStemming            = false;
                    keywordQuery.IgnoreAllNoiseQuery       = true;
                    keywordQuery.Timeout                   = 10000;
                    keywordQuery.HighlightedSentenceCount  = 0;
                    keywordQuery.Culture                   = culture;
                    keywordQuery.ResultTypes               = ResultType.RelevantResults;
                    results                                = keywordQuery.Execute();

                    
                    if (results[ResultType.RelevantResults] == null || results[ResultType.RelevantResults].RowCount == 0)
                        throw new UnauthorizedPreviewException(documentUri);
                }
            }
            catch (TimeoutException exception)
            {
                throw new PropertyRetrivalTimeOutException(exception);
            }
            catch (Exception exception)
            {
                throw new MetadataPropertiesNotAvailableException(exception);
            }
            return results;
        }

        /// <summary>
        /// Entry point for one document: query, then extract. An empty or failed search surfaces as
        /// an exception rather than as an empty list.
        /// </summary>
        public List<PropertyData> GetDocumentPropertyData(
            string       documentUri,
            string       searchUri,
            string[]     requestedProperties,
            string       applicationProxyName)
        {
            var queryResults        = ExecuteQuery(documentUri, requestedProperties, applicationProxyName);
            return ExtractMetadatafields(queryResults, documentUri, searchUri);
        }

        public List<DocumentInformation> GetDocumentsPropertyData(IEnumerable<string> documentUris, IEnumerable<string> requestedProperties, string applicationProxyName)
        {
            var sw      = new Stopwatch();
            sw.Start();
            var results = ExecuteMultiQuery(documentUris, requestedProperties, applicationProxyName)
                .Rows
                .Cast<DataRow>()
                .Select(row => new DocumentInformation
                {
                    Url             = (row.Table.Columns.Contains("escbasecrawlurl") && !(row["escbasecrawlurl"] is DBNull) && !String.IsNullOrEmpty(row["escbasecrawlurl"].ToString())) ? (string)row["escbasecrawlurl"] : (row.Table.Columns.Contains("Url")) ? (row["Url"] is DBNull ? "" : (string)row["Url"]) : String.Empty,
                    Extension       = (row.Table.Columns.Contains("escbaseextension") && !(row["escbaseextension"] is DBNull) && !String.IsNullOrEmpty(row["escbaseextension"].ToString())) ? (string)row["escbaseextension"] : (row.Table.Columns.Contains("Url")) ? ((row["Url"] is DBNull) ? "" : Path.GetExtension((string)row["Url"])) : String.Empty,
                    LastModified    = row.Table.Columns.Contains("Write") ? (row["Write"] is DBNull ? DateTime.MinValue : DateTime.Parse(row["Write"].ToString())) : DateTime.MinValue,
                    FileSize        = row.Table.Columns.Contains("Size") ? (row["Size"] is DBNull ? 0 : long.Parse(row["Size"].ToString())) : 0,
                    ContentType     = row.Table.Columns.Contains("ContentType") ? (row["ContentType"] is DBNull ? "" : (string)row["ContentType"]) : String.Empty,
                    PreviewStatusValue = row.Table.Columns.Contains("PreviewStatusValue") ? (!(row["PreviewStatusValue"] is DBNull) ? int.Parse(row["PreviewStatusValue"].ToString()) : -1):-1,
                })
                .ToList();

            sw.Stop();
            m_Log.Debug("GetDocumentsPropertyData", String.Format("Documents properties were received in {0} ms", sw.ElapsedMilliseconds));
            return results;
        }

        /// <summary>
        /// Runs one query per batch from BuildQueryStrings and loads each batch's relevant results
        /// into the same table, so the returned rows span all batches. No valid properties or no
        /// URIs yields an empty table. Exceptions are wrapped as in ExecuteQuery, so a failure in a
        /// later batch discards rows already loaded.
        /// </summary>
        private DataTable ExecuteMultiQuery(IEnumerable<string> documentUris, IEnumerable<string> requestedProperties, string applicationProxyName)
        {
            var resultTable = new DataTable();
            var culture = CultureInfo.CurrentCulture;

            try
            {
                var validProperties = ValidateRequestedManagedProperties(requestedProperties);
                if (validProperties.Count == 0) return resultTable;

                foreach (var queryString in BuildQueryStrings(documentUris))
                {
                    using (var keywordQuery = GetMultiQuery(validProperties, applicationProxyName))
                    {
                        // Execute query.
                        keywordQuery.QueryText = queryString;
                        m_Log.Debug("ExecuteQuery", "Executing " + keywordQuery.QueryText);
                        keywordQuery.TrimDuplicates = false;
                        keywordQuery.EnableStemming = false;
                        keywordQuery.IgnoreAllNoiseQuery = true;
                        keywordQuery.Timeout = 10000;
                        keywordQuery.HighlightedSentenceCount = 0;
                        keywordQuery.Culture = culture;
                        keywordQuery.ResultTypes = ResultType.RelevantResults;
                        var results = keywordQuery.Execute();
                        m_Log.Debug("ExecuteQuery", "Executed " + keywordQuery.QueryText);
                        if (results != null && results.Exists(ResultType.RelevantResults))
                        {
                            var searchResults = results[ResultType.RelevantResults];
                            resultTable.Load(searchResults, LoadOption.PreserveChanges);
                            m_Log.Debug("ExecuteQuery", "Found results: " + resultTable.Rows.Count.ToString());
                        }
                    }
                }
            }
            catch (TimeoutException exception)
            {
                throw new PropertyRetrivalTimeOutException(exception);
            }
            catch (Exception exception)
            {
                throw new MetadataPropertiesNotAvailableException(exception);
            }

            return resultTable;
        }

        /// <summary>
        /// Joins clauses into OR queries, using path="..." for ordinary URIs and
        /// escbasecrawlurl:"..." for URIs starting with spworks, escaping quotes before EscapeUri
        /// runs. A batch closes once its length reaches 2048 minus the current URI's length, and
        /// the trailing OR is trimmed. Example: 100-character URIs make 113-character clauses;
        /// after 18 clauses the length is 2034, which is at least 1948, so each batch holds 18
        /// URIs.
        /// </summary>
        protected List<string> BuildQueryStrings(IEnumerable<string> documentUris)
        {
            var sb			= new StringBuilder();
            var queryStrings = new List<string>();
            const string operators = "OR";
            foreach (var documentUri in documentUris)
            {
                if (!documentUri.StartsWith("spworks")) sb.Append($"(path=\"{EscapeUri(documentUri.Replace("\"", "\\\""))}\") OR ");
                else sb.Append($"(escbasecrawlurl:\"{EscapeUri(documentUri.Replace("\"", "\\\""))}\") OR ");
                if (sb.Length >= m_KeywordsMaxLen - documentUri.Length)
                {
                    var q = sb.ToString().Trim();
                    if (q.EndsWith(operators))
                    {
                        q = q.Substring(0, q.Length - operators.Length).Trim();
                    }
                    queryStrings.Add(q);
                    sb = new StringBuilder();
                }
            }
            // Flushes the last partial batch; an empty input produces no query strings.
            if (sb.Length < m_KeywordsMaxLen && sb.Length > 0)
            {
                var q = sb.ToString().Trim();
                if (q.EndsWith(operators))
                {
                    q = q.Substring(0, q.Length - operators.Length).Trim();
                }
                queryStrings.Add(q);
            }

            return queryStrings;
        }

        /// <summary>
        /// Percent-encodes only the characters in EscapeCharacters, so '{' becomes "%7b"; all other
        /// characters are copied unchanged.
        /// </summary>
        private static string EscapeUri(string uri)
        {
            var chars = uri.ToCharArray();
            var result = chars.Select(c => (EscapeCharacters.Contains(c)) ? "%" + ((int)c).ToString("x2") : c.ToString()).ToArray();
            return string.Join("", result);
        }

        /// <summary>
        /// Finds the search service application proxy in the local farm whose endpoint path equals
        /// applicationProxyName exactly and case-sensitively, or returns null when none matches.
        /// The type test uses GetType, so subclasses of SearchServiceApplicationProxy are not
        /// considered. The proxy list is a lazy query enumerated twice, once for logging and once
        /// for matching.
        /// </summary>
        protected SearchServiceApplicationProxy GetProxyForContext(string applicationProxyName)
        {
            var allProxies = SPFarm
                .Local
                .ServiceProxies
                .Cast<SPServiceProxy>()
                .SelectMany(ssp => ssp.ApplicationProxies.Cast<SPServiceApplicationProxy>(), (ssp, ssa) => new { ssp, ssa })
                .Where(a => a.ssa.GetType() == typeof(SearchServiceApplicationProxy))
                .Select(a => a.ssa);

            m_Log.Debug($"Searching for proxy with URI: {applicationProxyName}");
            var log = string.Join(Environment.NewLine, allProxies.Select(p => ((SearchServiceApplicationProxy)p).ServiceEndpointUri.AbsolutePath).ToArray());
            m_Log.Debug($"List of proxy URI: {log}");

            var proxy = allProxies.Where(p => ((SearchServiceApplicationProxy)p).ServiceEndpointUri.AbsolutePath.Equals(applicationProxyName)).FirstOrDefault();
            return proxy as SearchServiceApplicationProxy ?? null;
        }

        /// <summary>
        /// Each call looks up the proxy anew and wraps it in a new KeywordQuery, which callers
        /// dispose through using.
        /// </summary>
        protected KeywordQuery GetKeywordQuery(string applicationProxyName)
        {
            return new KeywordQuery(GetProxyForContext(applicationProxyName));
        }
    }
}
