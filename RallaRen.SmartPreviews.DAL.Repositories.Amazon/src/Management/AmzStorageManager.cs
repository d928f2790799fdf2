/*
 * Manages the Amazon storage behind previews: it checks and validates the bucket, creates it and
 * upgrades it. Each operation builds a fresh AmzS3Storage or metadata repository from one stored
 * connection string. Creation and upgrade both end in ExecuteUpgradeSteps, which runs the upgrade
 * steps for a starting version. It also produces a masked copy of the connection string for
 * display.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.UpgradeSteps;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using System;
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management
{
    public class AmzStorageManager : IStorageManager
    {
        private readonly string _storageConnectionString;
        private readonly ILogManager _logManager;

        public AmzStorageManager(string storageConnectionString, ILogManager logManager)
        {
            _storageConnectionString = storageConnectionString;
            _logManager = logManager;
        }

        public AmzStorageManager(AmzStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
        {
            _storageConnectionString = connectionStringProvider.GetAmazonStorageConnectionString();
            _logManager = logManager;
        }

        public void BacketExists()
        {
            try
            {
                var amzS3Storage = new AmzS3Storage(_storageConnectionString, _logManager);
                // Wait blocks until the check finishes, so a failure surfaces here as an
                // AggregateException, which the catch rethrows unchanged.
                amzS3Storage.BucketExistsAsync().Wait();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void ValidateBacket()
        {
            try
            {
                var amzS3Storage = new AmzS3Storage(_storageConnectionString, _logManager);
                amzS3Storage.ValidateBucket();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void CreateStorage()
        {
            try
            {
                var amzS3Storage = new AmzS3Storage(_storageConnectionString, _logManager);
                amzS3Storage.CreateBucketAsync().Wait();

                // A new Version() is 0.0, so a freshly created bucket is upgraded starting from
                // the lowest possible version.
                ExecuteUpgradeSteps(new Version());
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void UpgradeStorage()
        {
            var storageMetaDataRepository = new AmzStorageMetadataRepository(_storageConnectionString, _logManager);
            // new Version(string) throws if the stored value is null or not in at least
            // major.minor form, so a bad stored version stops the upgrade before any step runs.
            string version = storageMetaDataRepository.GetVersion();

            ExecuteUpgradeSteps(new Version(version));
        }

        public string GetDisplayableConnectionString()
        {            
            return GetStorageConnectionInfo();
        }

        private string GetStorageConnectionInfo()
        {
            // We want to mask the access key and secret, to prevent it from being visible in the admin section
            var connectionStringParts = _storageConnectionString.Split(';');
            // With four or more parts, parts 0 and 1 become asterisks of the same length, so
            // "ab;cde;x;y" gives "**;***;x;y". A string with fewer parts is replaced by a warning,
            // so it is never shown.
            if (connectionStringParts.Length >= 4)
            {
                connectionStringParts[0] = new string('*', connectionStringParts[0].Length);
                connectionStringParts[1] = new string('*', connectionStringParts[1].Length);

                return string.Join(";", connectionStringParts);
            }
            

            return "Warning: Amazon connection string has a wrong format";
        }

        private void ExecuteUpgradeSteps(Version currentVersion)
        {
            var upgradeProvider = new UpgradeStepsProvider(_logManager);
            var upgradeSteps = upgradeProvider.GetUpgradeSteps(currentVersion);
            foreach (IUpgradeStep step in upgradeSteps)
            {
                // Steps run in the order the provider returns them, and an exception from one step
                // stops the rest.
                step.Perform(_storageConnectionString);
            }
        }
    }
}
