/*
 * Builds SharePoint keyword queries for the search-based metadata lookup in
 * PropertyMetadataProvider, choosing which property to match on from the document URI.
 */
using System.Collections.Generic;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Microsoft.Office.Server.Search.Query;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public class FastPropertyMetadataProvider : PropertyMetadataProvider
    {
        private static readonly ILongitudeLog m_Log = new ASLogManager().GetLogger(typeof(PropertyMetadataProvider));

        private static string DocumentPathMetadataProperty = "path";
        private static string ConnectorMetadataProperty    = "escbasecrawlurl";
        private static string ConnectorUri                 = "spworks://";

        protected override Query GetQuery(List<string> validProperties, string documentUri, string applicationProxyName)
        {
            var keywordQuery = GetKeywordQuery(applicationProxyName);
            m_Log.Debug("ExecuteQuery", $"Querying for properties: {string.Join(", ", validProperties.ToArray())}");
            keywordQuery.SelectProperties.AddRange(validProperties.ToArray());

            var isConnectorUri = validProperties.Contains(ConnectorMetadataProperty) && documentUri.StartsWith(ConnectorUri);
            var property       = isConnectorUri ? ConnectorMetadataProperty : DocumentPathMetadataProperty;
            var separator      = isConnectorUri ? ":" : "=";

            // Double quotes inside the URI are backslash-escaped so they cannot end the quoted
            // phrase early.
            keywordQuery.QueryText = $"{property}{separator}\"{documentUri.Replace("\"", "\\\"")}\"";
            m_Log.Debug("ExecuteQuery", "Executing " + keywordQuery.QueryText);
            return keywordQuery;
        }

        /// <summary>
        /// QueryText is left unset here; ExecuteMultiQuery assigns each batched OR query string to
        /// it.
        /// </summary>
        protected override Query GetMultiQuery(List<string> validProperties, string applicationProxyName)
        {
            var keywordQuery = GetKeywordQuery(applicationProxyName);
            m_Log.Debug("ExecuteMultiQuery", $"Querying for properties: {string.Join(", ", validProperties.ToArray())}");
            keywordQuery.SelectProperties.AddRange(validProperties.ToArray());
            return keywordQuery;
        }
    }
}
