/*
 * Builds Amazon-backed preview storage through the preview storage factory interface. One overload
 * wraps a connection string it is given. The other first looks up the processed document for a URI
 * and accepts it only when its status is zero. It then builds storage that takes its connection
 * string from a provider over the content source mappings repository.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage;
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon
{
    public class AmzPreviewStorageFactory : IPreviewStorageFactory
    {
        private readonly ILogManager _logManager;
        private readonly IContentSourcePreviewMappingsRepository _contentSourcePreviewMappingsRepository;
        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;
        public AmzPreviewStorageFactory(ILogManager logManager,
            IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository,
            IProcessedDocumentsRepository processedDocumentsRepository)
        {
            _logManager = logManager;
            _contentSourcePreviewMappingsRepository = contentSourcePreviewMappingsRepository;
            _processedDocumentsRepository = processedDocumentsRepository;
        }

        public IPreviewStorage GetInstance(string previewStorageConnectionString)
        {
            return new AmzPreviewStorage(previewStorageConnectionString, _logManager);
        }

        /// <summary>
        /// A missing document, or any status other than 0, raises
        /// PreviewDatabaseNotAvailableException, so storage is created only for documents with
        /// status 0.
        /// </summary>
        public IPreviewStorage GetInstance(string configurationStorageConnectionString, string documentUri)
        {
            var document = _processedDocumentsRepository.GetProcessedDocument(documentUri);

            if (document == null || document.DocumentStatus != 0)
            {
                throw new PreviewDatabaseNotAvailableException(documentUri);
            }

            // The connection string is taken from the mappings repository through the provider
            // when the storage is constructed, not from the arguments of this method.
            return new AmzPreviewStorage(new AmzStorageConnectionStringProvider(_contentSourcePreviewMappingsRepository), _logManager);

        }
    }
}
