/*
 * Supplies the single connection string that the Amazon storage classes use. It is fixed at
 * construction, either from a given string or from the first content source preview mapping, and
 * is returned unchanged afterwards.
 */
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management
{
    public class AmzStorageConnectionStringProvider
    {
        private readonly string _amazonConnectionString;

        internal AmzStorageConnectionStringProvider(string connectionString) 
        {
            _amazonConnectionString = connectionString;
        }

        public AmzStorageConnectionStringProvider(IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository) 
        {
            // First() throws if the repository returns no mappings, and any later mappings are
            // ignored.
            ContentSourcePreviewMapping contentSourcePreviewMapping = contentSourcePreviewMappingsRepository.GetContentSourcePreviewMappings().First();
            _amazonConnectionString = contentSourcePreviewMapping.ConnectionString;
        }

        public string GetAmazonStorageConnectionString()
        {
            return _amazonConnectionString;
        }
    }
}
