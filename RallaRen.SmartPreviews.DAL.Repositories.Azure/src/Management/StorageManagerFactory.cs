/*
 * Builds an AzureStorageManager for a given preview storage connection string, wrapping that
 * string in a connection string provider and passing the factory's log manager to every manager it
 * creates.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Management
{
    public class StorageManagerFactory : IStorageManagerFactory
    {
        private readonly ILogManager _logManager;

        public StorageManagerFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IStorageManager GetInstance(string previewStorageConnectionString)
        {
            return new AzureStorageManager(new AzureStorageConnectionStringProvider(previewStorageConnectionString), _logManager);
        }
    }
}
