/*
 * Creates IPreviewStorage instances. One overload wraps a connection string supplied by the
 * caller. The other first checks that the document was processed successfully, then takes the
 * connection string from the first content-source preview mapping.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public class PreviewStorageFactory : IPreviewStorageFactory
    {
        private readonly ILogManager _logManager;
        private readonly IContentSourcePreviewMappingsRepository _contentSourcePreviewMappingsRepository;
        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;

        public PreviewStorageFactory( ILogManager logManager, IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository, 
            IProcessedDocumentsRepository processedDocumentsRepository)
        {
            _logManager = logManager;
            _contentSourcePreviewMappingsRepository = contentSourcePreviewMappingsRepository;
            _processedDocumentsRepository = processedDocumentsRepository;
        }

        public IPreviewStorage GetInstance(string previewStorageConnectionString)
        {
           return new PreviewStorage(new AzureStorageConnectionStringProvider(previewStorageConnectionString), _logManager);
        }

        public IPreviewStorage GetInstance(string configurationStorageConnectionString, string documentUri)
        {
            var processedDocument = _processedDocumentsRepository.GetProcessedDocument(documentUri);

            // A missing record and any status other than Success both throw. The caller gets
            // PreviewDatabaseNotAvailableException instead of storage for that document.
            if(processedDocument == null || processedDocument.DocumentStatus != (short)RallaRen.Library.Entities.DocumentStatus.Success)
            {
                throw new PreviewDatabaseNotAvailableException(documentUri);
            }

            // Each call builds a new provider, so the mapping is looked up again every time.
            return new PreviewStorage(new AzureStorageConnectionStringProvider(_contentSourcePreviewMappingsRepository), _logManager);
        }
    }
}
