/*
 * Prepares the processed-documents record for a document that is about to be converted again. If a
 * record exists, reviews are deleted on request, and its current preview is deleted from the
 * preview database named by its ContentSourceId. The record's preview link is then cleared and its
 * status set to 2. Otherwise a fresh record with status 2 is built from the arguments. The record
 * is then inserted through the repository. When the insert returns a PreviewKey, that older
 * preview is deleted as well, and a failure of that second deletion is only logged.
 */
using System;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using log4net;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public class DatabaseHelper
    {

        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;
        private readonly IConfigurationStorage m_ConfigurationStorage;
        private readonly IPreviewStorageFactory m_PreviewStorageFactory;
        private readonly IPreviewDatabaseService m_PreviewDatabaseService;
        private readonly IReviewService m_ReviewDatabaseService;

        private readonly ILog m_Log = LogManager.GetLogger(typeof(DatabaseHelper));

        public DatabaseHelper(IProcessedDocumentsRepository processedDocumentsRepository, IConfigurationStorage configurationStorage,
            IPreviewStorageFactory previewStorageFactory, IPreviewDatabaseService previewDatabaseService,
 IReviewService reviewDatabaseService)
        {
            _processedDocumentsRepository = processedDocumentsRepository;
            m_ConfigurationStorage = configurationStorage;
            m_PreviewStorageFactory = previewStorageFactory;
            m_PreviewDatabaseService = previewDatabaseService;
            m_ReviewDatabaseService = reviewDatabaseService;
        }

        /// <summary>
        /// For an existing record, MD5Hash and lastModifiedDateTime are not used; the stored hash
        /// and time are kept. A failure while deleting reviews or the current preview is not caught
        /// here and reaches the caller.
        /// </summary>
        public void AddNonprocessedDocument(string documentUrl, byte[] MD5Hash, DateTime lastModifiedDateTime, bool deleteReviews)
        {
            var previewDocument = _processedDocumentsRepository.GetProcessedDocument(documentUrl);
            if (previewDocument != null)
            {
                m_Log.DebugFormat("A record with id {0} for document {1} was found", previewDocument.ProcessedDocumentId, documentUrl);
                // reprocessing
                if (deleteReviews)
                {
                    m_ReviewDatabaseService.DeleteReviews(documentUrl);
                }

                // ContentSourceId holds a preview database ID, and a null value looks up ID 0.
                var previewDatabase = m_PreviewDatabaseService.FindById(previewDocument.ContentSourceId.GetValueOrDefault());
                // Deletion needs both a stored preview ID and a resolved database. Otherwise the
                // record is only unlinked, and any container it referenced stays in storage.
                if (previewDocument.PreviewId != null && previewDatabase != null)
                {
                    var previewStorage = m_PreviewStorageFactory.GetInstance(previewDatabase.ConnectionString);
                    previewStorage.DeleteDocument((int)previewDocument.PreviewId);

                    var msg = $"Preview for document '{documentUrl}' was deleted";
                    m_Log.Info(msg);
                }

                previewDocument.PreviewId = null;
                previewDocument.ContentSourceId = null;
                previewDocument.DocumentStatus = 2;
            }
            else
            {
                previewDocument = new ProcessedDocument
                {
                    DocumentUri = documentUrl,
                    ContentSourceId = null,
                    Hash = MD5Hash,
                    LastModifiedTime = lastModifiedDateTime,
                    PreviewId = null,
                    DocumentStatus = 2
                };
            }

            m_Log.Debug($"Trying to add process document: {documentUrl}");
            // The entity is wrapped in the business ProcessedDocument and converted back with
            // ToEntity before the insert. A non-null result names a preview database and container
            // for removal.
            PreviewKey deletePreviewKey = _processedDocumentsRepository.InsertProcessedDocument(new ConfigurationStorageDAL.Business.ProcessedDocument(previewDocument).ToEntity());

            if (deletePreviewKey != null)
            {
                m_Log.DebugFormat("Old key is {0}. DeleteOldPreview", deletePreviewKey);
                DeleteOldPreview(new ConfigurationStorageDAL.Business.ProcessedDocument(previewDocument), deletePreviewKey);
            }
        }

        /// <summary>
        /// Any exception in this method is logged as a warning and not rethrown. This includes a
        /// database ID that FindById does not resolve, which fails when ConnectionString is read.
        /// </summary>
        private void DeleteOldPreview(ConfigurationStorageDAL.Business.ProcessedDocument processDocument, PreviewKey previewKey)
        {
            try
            {
                var previewDatabase = m_PreviewDatabaseService.FindById(previewKey.PreviewDatabaseId);
                var previewStorage = m_PreviewStorageFactory.GetInstance(previewDatabase.ConnectionString);
                previewStorage.DeleteDocument(previewKey.DocumentContainerId);

                var msg = string.Format("OLD preview for document '{0}' was deleted", processDocument.DocumentUri);
                m_Log.Info(msg);
            }
            catch (Exception ex)
            {
                // We don't want to break entire processing because we can't delete ONLY OLD preview
                m_Log.WarnFormat("Can't delete OLD document container from DB: {0}. PreviewDbId = {1}, DocumentContainerId = {2}. Error was: {3}",
                    processDocument.DocumentUri, previewKey.PreviewDatabaseId, previewKey.DocumentContainerId, ex.Message);
            }
        }
    }
}
