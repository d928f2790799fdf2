/*
 * Serves stored document previews by document URI. Each public method first gets a storage object
 * from the factory, keyed by the configuration connection string and the URI. It then turns the
 * URI into a preview id through the processed-documents repository and asks that storage for the
 * container, a page or a page thumbnail. A missing processed-document record or preview id raises
 * DocumentPreviewNotAvailableException. A missing container raises the same exception, and a
 * missing page raises DocumentPagePreviewNotAvailableException.
 */
#region

using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.Entities;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DocumentPreviewProvider;

#endregion

namespace RallaRen.Library.DocumentPreviewProvider
{
    public class DocumentPreviewProvider
    {

        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;
        private readonly IPreviewStorageFactory _previewStorageFactory;
        /// <summary>
        /// Connection string handed to every factory call; both constructors overwrite this empty
        /// initial value.
        /// </summary>
        private readonly string m_ConfigurationDBConnectionString = string.Empty;

        public DocumentPreviewProvider(IConfigurationManager configurationManager,
            IProcessedDocumentsRepository processedDocumentsRepository,
            IPreviewStorageFactory  previewStorageFactory)
        {
            // Reads the string from the configuration manager once, so later changes to that
            // setting are not seen by this instance.
            m_ConfigurationDBConnectionString = configurationManager.LongitudeDatabaseConnectionString;
            _processedDocumentsRepository = processedDocumentsRepository;
            _previewStorageFactory = previewStorageFactory;
        }

        /// <summary>
        /// Same wiring as the other constructor, but takes the connection string directly instead
        /// of reading it from a configuration manager.
        /// </summary>
        public DocumentPreviewProvider(string configurationDbConnectionString, 
            IProcessedDocumentsRepository processedDocumentsRepository, 
            IPreviewStorageFactory previewStorageFactory)
        {
            m_ConfigurationDBConnectionString = configurationDbConnectionString;
            _processedDocumentsRepository = processedDocumentsRepository;
            _previewStorageFactory = previewStorageFactory;
        }

        public DocumentContainer GetDocumentContainer(string documentUri, string[] requestedProperties)
        {
            // The storage is fetched before the id lookup, so the factory is called even when
            // GetDocumentContainerId then throws.
            var previewStorage = _previewStorageFactory.GetInstance(m_ConfigurationDBConnectionString, documentUri);
            var documentContainerId = GetDocumentContainerId(documentUri);
            var documentContainer = previewStorage.GetDocumentContainer(documentContainerId);
            // A null container gives the same exception type as a missing record, so callers
            // cannot tell the two cases apart by type.
            if (documentContainer == null)
            {
                throw new DocumentPreviewNotAvailableException(documentUri);
            }

            return documentContainer;
        }

        public DocumentPage GetDocumentPage(string documentUri, int luceneDocumentId, int pageNumber, string[] cachedResources)
        {
            var previewStorage = _previewStorageFactory.GetInstance(m_ConfigurationDBConnectionString, documentUri);
            var documentContainerId = GetDocumentContainerId(documentUri);
            var documentPage = previewStorage.GetDocumentPage(documentContainerId, luceneDocumentId, pageNumber, cachedResources);
            if (documentPage == null)
            {
                // Unlike the container case, this exception also records the requested page
                // number.
                throw new DocumentPagePreviewNotAvailableException(documentUri, pageNumber);
            }

            return documentPage;
        }

        public byte[] GetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber)
        {
            var previewStorage = _previewStorageFactory.GetInstance(m_ConfigurationDBConnectionString, documentUri);
            var documentContainerId = GetDocumentContainerId(documentUri);
            
            // No null check here: whatever the storage returns, including null, goes straight back
            // to the caller.
            return previewStorage.GetPageThumbnail(documentContainerId, luceneDocumentId, pageNumber);
        }

        public void SetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            var previewStorage = _previewStorageFactory.GetInstance(m_ConfigurationDBConnectionString, documentUri);
            var documentContainerId = GetDocumentContainerId(documentUri);
            // The write only happens once a preview id has been resolved; otherwise
            // GetDocumentContainerId throws first and nothing is stored.
            previewStorage.SetPageThumbnail(documentContainerId, luceneDocumentId, pageNumber, thumbnail);
        }

        /// <summary>
        /// Resolves the preview id for a URI. For example, a record whose PreviewId is 42 returns
        /// 42, while no record or a null PreviewId throws DocumentPreviewNotAvailableException.
        /// </summary>
        private int GetDocumentContainerId(string documentUri)
        {
            ProcessedDocument processedDocument = _processedDocumentsRepository.GetProcessedDocument(documentUri);
            if (processedDocument == null || !processedDocument.PreviewId.HasValue)
            {
                throw new DocumentPreviewNotAvailableException(documentUri);
            }

            return processedDocument.PreviewId.Value;
        }
    }
}
