/*
 * Looks up a requested document URI in the configuration database by running a fixed, ordered list
 * of SQL lookup strategies, each pairing a query template with a URI converter, and turns the
 * matching rows into DocumentReference results. The constructor builds the strategy list once.
 * SearchReference walks that list in order and hands each strategy, with the request, to the
 * records provider. Any rows it gets back go to GetReferences, which asks the provider for preview
 * containers to decide each reference's source. Unless the request asks for all references, the
 * walk stops at the first strategy that yields results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.PreviewChecker.BLL.DataProviders;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    /// <summary>
    /// Finder implementation that searches the document with requested URI in configuration database
    /// </summary>
    internal class DatabaseReferenceFinder : BaseReferenceFinder
    {
        /// <summary>
        /// Search provider which finds the document in the database by the comparison of url hashes
        /// </summary>
        private const string DocumentUrlHashSearchQuery =
            @"SELECT COALESCE(a.ProcessedDocumentId,b.ProcessedDocumentId) AS ProcessedDocumentId,
    	            COALESCE(a.DocumentUri,b.DocumentUri) AS DocumentUri,
	                a.PreviewId,
	                a.ContentSourceId,
	                COALESCE(b.LastModified, a.LastModifiedTime) AS LastModifiedTime,
	                b.FailureType,
	                b.FailureMessage
            FROM dbo.ProcessedDocuments a FULL JOIN dbo.ProcessedDocumentsStatistics b ON a.ProcessedDocumentId = b.ProcessedDocumentId	            
            WHERE a.UriHash =  HashBytes('MD5',N'{0}');";

        /// <summary>
        /// Uses the same columns as the hash query: each row merges a processed document with its
        /// statistics row through a FULL JOIN, taking the id and URI from whichever side exists and
        /// preferring the statistics LastModified over the document's own time. Here the merged URI
        /// is compared with the converted text as a plain string literal, whereas the hash query
        /// compares the stored UriHash with the MD5 of the UTF-16 bytes of its N'' literal.
        /// </summary>
        private const string DocumentUrlSearchQuery =
            @"SELECT COALESCE(a.ProcessedDocumentId,b.ProcessedDocumentId) AS ProcessedDocumentId,
	            COALESCE(a.DocumentUri,b.DocumentUri) AS DocumentUri,
	            a.PreviewId,
	            a.ContentSourceId,
	            COALESCE(b.LastModified, a.LastModifiedTime) AS LastModifiedTime,
	            b.FailureType,
	            b.FailureMessage
            FROM dbo.ProcessedDocuments a FULL JOIN dbo.ProcessedDocumentsStatistics b ON a.ProcessedDocumentId = b.ProcessedDocumentId
            WHERE COALESCE(a.DocumentUri,b.DocumentUri) = N'{0}';";

        /// <summary>
        /// Same projection, but it matches any merged URI that contains the converted text
        /// anywhere, because the value is wrapped in % wildcards; the path strategies escape
        /// literal percent signs before the text reaches this template.
        /// </summary>
        private const string PathSearchQuery =
            @"SELECT COALESCE(a.ProcessedDocumentId,b.ProcessedDocumentId) AS ProcessedDocumentId,
	                COALESCE(a.DocumentUri,b.DocumentUri) AS DocumentUri,
	                a.PreviewId,
	                a.ContentSourceId,
	                COALESCE(b.LastModified, a.LastModifiedTime) AS LastModifiedTime,
	                b.FailureType,
	                b.FailureMessage
            FROM dbo.ProcessedDocuments a FULL JOIN dbo.ProcessedDocumentsStatistics b ON a.ProcessedDocumentId = b.ProcessedDocumentId
            WHERE COALESCE(a.DocumentUri,b.DocumentUri)  LIKE N'%{0}%';";

        private readonly ILog m_Logger;
        /// <summary>
        /// Holds the lookup strategies in the order they are tried; the constructor fills it once
        /// and nothing changes it afterwards.
        /// </summary>
        private readonly List<FindPerformer> m_FindPerformers;
        private readonly IDatabaseRecordsProvider m_DatabaseRecordsProvider;
        /// <summary>
        /// Supplies GetIndexUrl to the alternate-mapping strategies and is also passed to
        /// UriComparer when each found record is classified.
        /// </summary>
        private readonly IAlternateUrlMappingsContainer m_AlternateUrlMappingsContainer;

        public DatabaseReferenceFinder(IDatabaseRecordsProvider databaseRecordsProvider, IAlternateUrlMappingsContainer alternateUrlMappingsContainer)
        {
            m_DatabaseRecordsProvider = databaseRecordsProvider;
            m_AlternateUrlMappingsContainer = alternateUrlMappingsContainer;
            m_Logger = LogManager.GetLogger(GetType());
            m_FindPerformers = new List<FindPerformer>();
            // Must run after the mappings container is assigned, because several strategies bind
            // m_AlternateUrlMappingsContainer.GetIndexUrl as their converter when they are
            // created.
            FillFindPerformers();
        }

        /// <summary>
        /// Runs every strategy in list order and collects references. A strategy that throws is
        /// logged and skipped, so later strategies still run. With FindAllReferences false, the
        /// loop ends after the first strategy whose rows produce any reference, so earlier
        /// strategies take precedence.
        /// </summary>
        public override List<DocumentReference> SearchReference(ReferenceSearchRequest request)
        {
            OnMessage(new ReferenceNotificationEventArgs("Searching configuration database"));

            List<DocumentReference> references = new List<DocumentReference>();

            foreach (FindPerformer performer in m_FindPerformers)
            {
                try
                {
                    // The converter is applied here only to build the progress message; the
                    // provider receives the whole performer and the original request.
                    OnMessage(new ReferenceNotificationEventArgs(string.Format("Searching configuration database for URL {0}", performer.Converter(request.DocumentUri))));
                    m_Logger.Info("Search type: " + performer.Info);
                    List<ProcessedDocumentDbRecord> processedDocuments = m_DatabaseRecordsProvider.GetProcessedDocuments(performer, request);

                    if (processedDocuments.Count > 0)
                    {
                        m_Logger.Info(string.Format("Found {0} records", processedDocuments.Count));
                        // Union merges the new references with earlier results, keeping first-seen
                        // order and dropping any reference that compares equal under
                        // DocumentReference's Equals and GetHashCode.
                        references = references.Union(GetReferences(processedDocuments, request)).ToList();
                        
                        if (references.Count > 0 && !request.FindAllReferences)
                        {
                            break;
                        }
                    }
                    else
                    {
                        m_Logger.Info("Not found");
                    }
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Failed: ", ex);
                }
            }
            return references;
        }

        /// <summary>
        /// Fills find performers (those are the actual database searchers) list with list of strategies one by one to be executed until document found
        /// </summary>
        private void FillFindPerformers()
        {
            // Exact-hash and string comparisons of the raw, URL-encoded and URL-decoded URI come
            // first. The same four follow, applied through the alternate URL mapping. Substring
            // matches on the path and query only come last.
            m_FindPerformers.Add(new FindPerformer(DocumentUrlHashSearchQuery, UriMatchType.FullUri, "Exact match by full document URI"));
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUri, "Match by case insensitive comparing of URIs"));
            // For example, UrlEncode turns a b/c into a+b%2fc, so this strategy catches rows
            // stored with the whole URI encoded.
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUriEncoded, "Match by case insensitive comparing of URIs encoded", HttpUtility.UrlEncode));
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUriEncoded, "Match by case insensitive comparing of URIs decoded", HttpUtility.UrlDecode));
            // The alternate-mapping strategies first translate the requested URI with GetIndexUrl
            // and then apply the same exact, plain, encoded or decoded comparison.
            m_FindPerformers.Add(new FindPerformer(DocumentUrlHashSearchQuery, UriMatchType.FullUri, "Exact match by full document URI using alternate mapping", m_AlternateUrlMappingsContainer.GetIndexUrl));
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUri, "Match by case insensitive comparing of URIs using alternate mapping", m_AlternateUrlMappingsContainer.GetIndexUrl));
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUriEncoded, "Match by case insensitive comparing of URIs encoded using alternate mapping", s => HttpUtility.UrlEncode(m_AlternateUrlMappingsContainer.GetIndexUrl(s))));
            m_FindPerformers.Add(new FindPerformer(DocumentUrlSearchQuery, UriMatchType.FullUriEncoded, "Match by case insensitive comparing of URIs decoded using alternate mapping", s => HttpUtility.UrlDecode(m_AlternateUrlMappingsContainer.GetIndexUrl(s))));
            // The path strategies search with the path and query alone. Every % becomes [%], so
            // LIKE treats it as a literal percent instead of a wildcard: /docs/a%20b.pdf becomes
            // /docs/a[%]20b.pdf and still matches inside %...%.
            m_FindPerformers.Add(new FindPerformer(PathSearchQuery, UriMatchType.PathAndQuery, "Match by case insensitive comparing of path part URIs", s => UriHelper.GetPathAndQueryWithoutEncoding(s).Replace("%", "[%]")));
            // Encoding happens before the escape, so the escape also covers percent signs that
            // UrlEncode introduces: /a b becomes %2fa+b and then [%]2fa+b.
            m_FindPerformers.Add(new FindPerformer(PathSearchQuery, UriMatchType.PathAndQueryEncoded, "Match by case insensitive comparing of path part URIs encoded", s => HttpUtility.UrlEncode(UriHelper.GetPathAndQueryWithoutEncoding(s)).Replace("%", "[%]")));
            m_FindPerformers.Add(new FindPerformer(PathSearchQuery, UriMatchType.PathAndQueryEncoded, "Match by case insensitive comparing of path part URIs decoded", s => HttpUtility.UrlDecode(UriHelper.GetPathAndQueryWithoutEncoding(s)).Replace("%", "[%]")));
        }

        /// <summary>
        /// Gets the references found in the database
        /// </summary>
        /// <param name="records">The records found in the database</param>
        /// <param name="request">The reference search request.</param>
        /// <returns></returns>
        private List<DocumentReference> GetReferences(List<ProcessedDocumentDbRecord> records, ReferenceSearchRequest request)
        {
            OnMessage(new ReferenceNotificationEventArgs("Searching preview database"));

            // Only records with a PreviewId are sent to the container lookup; the containers that
            // come back are later matched to records by id.
            List<DocumentContainer> documentContainers = m_DatabaseRecordsProvider.GetDocumentContainers(records.Where(a => a.PreviewId.HasValue));

            var references = new List<DocumentReference>(records.Count);

            foreach (var record in records)
            {
                m_Logger.Info(string.Format("Adding reference for record with uri: {0}", record.DocumentUri));

                // Classifies how the record's URI matches the request, with alternate mappings
                // allowed; the matched URI and match type go into the reference whatever the
                // record's status.
                UriCompareResult compareResult = UriComparer.GetMatch(request.DocumentUri, record.DocumentUri, m_AlternateUrlMappingsContainer);

                // A successful record keeps its stored URI as the reference text and counts as a
                // preview-cache hit only when a container with the same id came back. Any other
                // status becomes an error reference that carries the failure message and is always
                // attributed to the configuration database.
                if (record.GetStatus() == ProcessedFileStatus.Success)
                {
                    references.Add(new DocumentReference
                    {
                        DocumentUri = compareResult.MatchedUri,
                        MatchType = compareResult.MatchType,
                        ReferenceText = record.DocumentUri,
                        Source = documentContainers.Any(a => a.DocumentContainerId == record.PreviewId)
                                     ? ReferenceSource.PreviewCacheDatabase
                                     : ReferenceSource.ConfigurationDatabase,
                        Status = ReferenceStatus.Success,
                        Timestamp = record.LastModified
                    });
                }
                else
                {
                    references.Add(new DocumentReference
                    {
                        DocumentUri = compareResult.MatchedUri,
                        MatchType = compareResult.MatchType,
                        ReferenceText = String.Format("Failed with message: [{0}]", record.FailureMessage),
                        Source = ReferenceSource.ConfigurationDatabase,
                        Status = ReferenceStatus.Error,
                        Timestamp = record.LastModified
                    });
                }
            }
            return references;
        }

    }
}
