/*
 * Holds a storage connection string that is fixed when the object is built. It comes either
 * straight from the caller or from the first content-source preview mapping, and it is handed back
 * unchanged.
 */
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public class AzureStorageConnectionStringProvider
    {
        private readonly string _azureConnectionString;

        internal AzureStorageConnectionStringProvider(string connectionString)
        {
            _azureConnectionString = connectionString;
        }

        public AzureStorageConnectionStringProvider(
            IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository)
        {
            // First() throws if the repository returns no mappings, and any mappings after the
            // first are ignored.
            var contentSourceMapping = contentSourcePreviewMappingsRepository.GetContentSourcePreviewMappings().First();
            _azureConnectionString = contentSourceMapping.ConnectionString;
        }

        public string GetAzureStorageConnectionString()
        {
            return _azureConnectionString;
        }
    }
}
