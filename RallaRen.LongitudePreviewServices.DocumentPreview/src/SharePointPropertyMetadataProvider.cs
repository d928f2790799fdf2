/*
 * Builds SharePoint Search queries for the base PropertyMetadataProvider. One is a
 * FullTextSqlQuery that selects the given managed properties for the single document whose Path
 * equals the requested URI. The other is a KeywordQuery that selects the same kind of properties
 * across results. Both get their search proxy from the base-class helpers GetProxyForContext and
 * GetKeywordQuery, keyed by the application proxy name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Server.Search.Query;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.LongitudePreviewServices.Search;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    /// <summary>
    /// SharePoint-specific <see cref="IPropertyMetadataProvider"/>.
    /// </summary>
    public class SharePointPropertyMetadataProvider : PropertyMetadataProvider
    {
        /// <summary>
        /// The logger is created for the base type PropertyMetadataProvider, so entries from this
        /// class are attributed to that type.
        /// </summary>
        private static ILongitudeLog m_Log = new ASLogManager().GetLogger(typeof(PropertyMetadataProvider));

        /// <summary>
        /// Create SharePoint specific back-end query data object based on valid property list.
        /// </summary>
        /// <param name="validProperties">List of valid properties.</param>
        /// <param name="documentUri">Requested document Uri.</param>
        /// <param name="applicationProxyName">ApplicationProxy name</param>
        /// <returns>SharePoint specific <see cref="Query"/> object.</returns>
        protected override Query GetQuery(List<string> validProperties, string documentUri, string applicationProxyName)
        {
            Query query = new FullTextSqlQuery(GetProxyForContext(applicationProxyName));
            StringBuilder sb = new StringBuilder("SELECT ");

            // Counts properties appended so far so that a comma goes after each one except the
            // last, e.g. ["Title","Author","Size"] yields "SELECT Title,Author,Size".
            int propRemaining = 0;
            foreach (string prop in validProperties)
            {
                propRemaining++;
                
                sb.Append(prop);

                if (propRemaining != validProperties.Count)
                    sb.Append(",");
            }

            documentUri = documentUri.Replace("'", "''");

            sb.AppendFormat(" FROM Scope() where Path='{0}'", documentUri);
            m_Log.Debug("Trying to get metadata property. Query: " + sb);

            query.QueryText = sb.ToString();
            query.KeywordInclusion = KeywordInclusion.AllKeywords;
            return query;
        }

        protected override Query GetMultiQuery(List<string> validProperties, string applicationProxyName)
        {
            KeywordQuery query = GetKeywordQuery(applicationProxyName);
            m_Log.Debug("ExecuteMultiQuery", String.Format("Querying for properties: {0}", String.Join(", ", validProperties.ToArray())));
            // AddRange appends to whatever SelectProperties the keyword query already holds rather
            // than replacing them.
            query.SelectProperties.AddRange(validProperties.ToArray());
            return query;
        }

    }
}
