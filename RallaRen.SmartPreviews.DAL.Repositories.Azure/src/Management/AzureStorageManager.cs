/*
 * Creates or upgrades the storage layout by running version-ordered upgrade steps against one
 * connection string. CreateStorage starts from Version 0.0, so every step whose version is above
 * 0.0 runs. UpgradeStorage first reads the stored version through StorageMetadataRepository and
 * runs only the newer steps. GetDisplayableConnectionString masks secret values so the string can
 * be shown or logged.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.UpgradeSteps;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using System;
using System.Text.RegularExpressions;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Management
{
    public class AzureStorageManager : IStorageManager
    {
        private readonly string _storageConnectionString;
        private readonly ILogManager _logManager;

        public AzureStorageManager(string storageConnectionString, ILogManager logManager)
        {
            _storageConnectionString = storageConnectionString;
            _logManager = logManager;
        }

        /// <summary>
        /// The connection string is read from the provider once, here, and reused for every later
        /// operation.
        /// </summary>
        public AzureStorageManager(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
        {
            _storageConnectionString = connectionStringProvider.GetAzureStorageConnectionString();
            _logManager = logManager;
        }

        public void CreateStorage()
        {
            ExecuteUpgradeSteps(new Version());
        }

        public void UpgradeStorage()
        {
            var repository = new StorageMetadataRepository(_storageConnectionString, _logManager);
            var version = repository.GetVersion();

            // If no version row exists, GetVersion returns null and this constructor throws, so
            // upgrading needs storage that an earlier create or upgrade has stamped.
            var currentVersion = new Version(version);

            ExecuteUpgradeSteps(currentVersion);
        }

        public string GetDisplayableConnectionString()
        {
            // Returns the connection string with its secret values masked.
            if (string.IsNullOrEmpty(_storageConnectionString))
                return _storageConnectionString;

            // Replaces everything from the key up to the next semicolon, e.g.
            // "AccountName=a;AccountKey=xyz" becomes "AccountName=a;AccountKey=*****"; the key
            // keeps its original casing through $1.
            return Regex.Replace(_storageConnectionString, @"(AccountKey|SharedAccessSignature)\s*=[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }

        private void ExecuteUpgradeSteps(Version currentVersion)
        {
            var upgradeStepsProvider = new UpgradeStepsProvider(_logManager);

            var upgradeSteps = upgradeStepsProvider.GetUpgradeSteps(currentVersion);

            // Steps run in ascending version order; an exception stops the loop, leaving the stamp
            // of the last completed step.
            foreach (var upgradeStep in upgradeSteps)
                upgradeStep.Perform(_storageConnectionString);
        }
    }
}
