/*
 * Loads the records used for document checks: processed-document rows found by a finder's query,
 * the preview databases, and the document containers those rows point to. The list of preview
 * databases is read once in the constructor. GetDocumentContainers reuses that list to pick the
 * database for each content source. Failures while loading the databases or one source's
 * containers are logged, and they give empty or partial results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    class DatabaseRecordsProvider : IDatabaseRecordsProvider
    {
        private readonly ISqlConnectionStringProvider m_ConnectionStringProvider;
        private readonly ILog m_Logger;
        private readonly List<PreviewDatabase> m_PreviewDatabases;

        public DatabaseRecordsProvider(ISqlConnectionStringProvider connectionStringProvider)
        {
            m_ConnectionStringProvider = connectionStringProvider;
            m_Logger = LogManager.GetLogger(GetType());

            // If loading fails, this list stays empty for the provider's lifetime, and Find then
            // returns null for every source.
            m_PreviewDatabases = GetPreviewDatabases();
        }

        public List<ProcessedDocumentDbRecord> GetProcessedDocuments(FindPerformer findPerformer, ReferenceSearchRequest request)
        {
            var recordsRepository = new ProcessedDocumentDbRecordRepository(m_ConnectionStringProvider);
            // The converted value goes into the finder's query format string. Single quotes are
            // doubled first so the value stays inside a SQL string literal, but the debug log
            // shows the value before doubling.
            string value = findPerformer.Converter.Invoke(request.DocumentUri);
            m_Logger.Debug(string.Format("Query: {0}", string.Format(findPerformer.Query, value)));
            recordsRepository.SetQueryString(string.Format(findPerformer.Query, value.Replace("'", "''")));
            return recordsRepository.GetAll();
        }

        public List<PreviewDatabase> GetPreviewDatabases()
        {
            var repo = new PreviewDataBaseRepository(m_ConnectionStringProvider);
            try
            {
                return repo.GetAll();
            }
            catch (Exception e)
            {
                m_Logger.Error("Preview database getting error", e);
            }

            return new List<PreviewDatabase>(0);
        }

        public List<DocumentContainer> GetDocumentContainers(IEnumerable<ProcessedDocumentDbRecord> records)
        {
            var result = new List<DocumentContainer>();

            if (records != null)
            {
                // Records are grouped by content source. For example, (source 3, preview 10) and
                // (source 3, preview 11) give one query for source 3 with ids "10, 11" once the
                // trailing ", " is trimmed. The records sequence is enumerated again for each
                // distinct source.
                foreach (int sourceId in records.Select(a => a.ContentSourceId).Distinct())
                {
                    string previewIds = records.Where(a => a.ContentSourceId == sourceId).Aggregate(string.Empty,
                        (s, rec) => s + rec.PreviewId + ", ").TrimEnd(' ', ',');
                    var repo = new DocumentContainerRepository(m_PreviewDatabases.Find(a => a.Id == sourceId))
                    {
                        ContainerIds = previewIds
                    };
                    m_Logger.Debug(string.Format("Database: {0}; Preview id: {1}",
                        sourceId, previewIds));

                    try
                    {
                        result.AddRange(repo.GetAll());
                    }
                    catch (Exception e)
                    {
                        m_Logger.Error("Failed: ", e);
                    }
                }
            }

            return result;
        }
    }
}
