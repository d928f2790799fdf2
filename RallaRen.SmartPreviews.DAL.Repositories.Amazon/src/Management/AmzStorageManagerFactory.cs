/*
 * Builds a new AmzStorageManager on each call. It wraps the given connection string directly
 * instead of reading preview mappings, and every manager shares the one log manager passed at
 * construction.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management
{
    public class AmzStorageManagerFactory : IStorageManagerFactory
    {
        private readonly ILogManager _logManager;

        public AmzStorageManagerFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IStorageManager GetInstance(string previewStorageConnectionString)
        {
            return new AmzStorageManager(new AmzStorageConnectionStringProvider(previewStorageConnectionString), _logManager);
        }
    }
}
