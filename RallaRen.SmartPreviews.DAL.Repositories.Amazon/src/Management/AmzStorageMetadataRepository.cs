/*
 * Reads and writes the storage version string through the AmzDynamoStorage member of an
 * AmzS3Storage built from the connection string, always under the fixed key "Version".
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using System;
using System.Threading.Tasks;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management
{
    public class AmzStorageMetadataRepository : IStorageMetadataRepository
    {
        private readonly AmzS3Storage _amzS3Storage;
        private readonly ILongitudeLog _logManager;

        public AmzStorageMetadataRepository(string connectionString, ILogManager logManager)
        {
            _amzS3Storage = new AmzS3Storage(connectionString, logManager);
            _logManager = logManager.GetLogger(this.GetType());
        }

        public string GetVersion()
        {
            // Task.Run moves the async call onto the thread pool, and GetAwaiter().GetResult()
            // blocks until it ends, rethrowing the original exception instead of an
            // AggregateException.
            return Task.Run(() =>
               _amzS3Storage.AmzDynamoStorage.GetVersionAsync("Version")).GetAwaiter().GetResult();
        }

        public void UpdateVersion(string version)
        {
            Task.Run(() =>
                _amzS3Storage.AmzDynamoStorage.PutVersionAsync("Version", version)).GetAwaiter().GetResult();
        }
    }
}
