/*
 * Brings the configuration database, the user profiles database and the preview store up to the
 * versions the running build expects, run as a business transaction. Start subscribes a progress
 * handler to the static VersionManager.DatabaseUpgrading event, runs UpgradeDatabases with the
 * stored connection string, and unsubscribes afterwards. UpgradeDatabases works in a fixed order:
 * configuration first, then user profiles, whose connection string comes from a provider
 * initialised with the configuration connection string, then the single preview store chosen by
 * the configured storage type.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Collections.Generic;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.Logging;
using Microsoft.Data.SqlClient;
using RallaRen.Longitude.Common.UserProfiles;
using RallaRen.Library.DAL.Configuration;
using RallaRen.SmartPreviews.DAL.Repositories.Azure;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Management;

namespace RallaRen.WebAdmin.Tasks
{

	public class UpgradeDatabaseTask : IBusinessTransaction
	{

		#region Constructor
		
		/// <summary>
		/// This is the configuration database connection string; the user profiles database and the
		/// preview stores are all located through it.
		/// </summary>
		public UpgradeDatabaseTask(string connectionString)
		{
			m_ConnectionString = connectionString;
		}
		
		#endregion
		
		#region Data fields
		
        readonly string m_ConnectionString;
        
		private readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(UpgradeDatabaseTask));
		
		#endregion

		#region IBussinessTransaction Members

		public void Start()
        {
			m_Log.Debug("Started.");

            // Reports each upgrade step to the shared long-running task so the UI can show
            // progress.
            EventHandler<DatabaseUpgradedEventArgs> eventHandler = (sender, args) =>
                {
                    // The singleton is read on every event, so each upgrade step overwrites the
                    // messages left by the previous one.
                    LongRunningTask longRunningTask = LongRunningTask.Instance;
                    longRunningTask.CurrentActionMessage = string.Format("Upgrading the {0} to the version {1}",
                                                                 args.DatabaseName, args.TargetVersion);
                    // Example: the third of twelve operations shows "Command 3 of 12 is beeing
                    // performed".
                    longRunningTask.ProgressMessage = string.Format("Command {0} of {1} is beeing performed",
                                                                    args.ScriptInfo.CurrentOperationOrderNumber, 
                                                                    args.ScriptInfo.OverallOperationsNumber);
                    // Timeout is in seconds; e.g. 90 shows as 1.5 minutes.
                    longRunningTask.EstimatedTimeMessage = string.Format("Upgrading the database may take up to {0} minute(s)", args.Timeout/60d);
                };
            // The handler is on a static event, so it is removed in finally to avoid leaks and
            // duplicate progress reports.
            VersionManager.DatabaseUpgrading += eventHandler;

            try
            {
                // An exception from any upgrade propagates to the caller once the handler has been
                // removed.
                UpgradeDatabases(m_ConnectionString);
            }
            finally
            {
                VersionManager.DatabaseUpgrading -= eventHandler;
            }

            // This is logged only if every upgrade finished without throwing.
            m_Log.Debug("Completed successfully.");
        }

		public void Rollback()
        {
			// Upgrades applied before a failure are left in place.
			m_Log.Debug("Rollback called.");
            // do nothing
		}

		#endregion

        /// <summary>
        /// Upgrades Longitude databases to a version suitable for the running build of the WebAdmin app 
        /// </summary>
        public void UpgradeDatabases(string configurationDbConnectionString)
        {
            // upgrade configuration database
            VersionManager.UpgradeDatabase(DatabaseType.Configuration, configurationDbConnectionString, "Configuration database");

            // upgrade user profiles database
            string userProfilesConnectionString = GetUserProfilesConnectionString(configurationDbConnectionString);
            // If either this upgrade or the configuration upgrade throws, the preview store is not
            // upgraded.
            VersionManager.UpgradeDatabase(DatabaseType.UserProfiles, userProfilesConnectionString, "User profiles database");

            // preview cache
            var settings = new ConfigurationSettingsRepository(new SimpleConnectionStringProvider(configurationDbConnectionString));
            // Only one preview store is upgraded, chosen by the configured storage type; any type
            // other than Azure or Amazon is treated as SQL Server.
            StorageType storageType = settings.GetStorageType();
            if (storageType == StorageType.Azure)
            {
                m_Log.Debug("Upgrading Azure storage.");
                // The manager finds its storage through the content-source preview mappings in the
                // configuration database. It upgrades storage with a single UpgradeStorage call
                // rather than once per database.
                var manager = new AzureStorageManager(new AzureStorageConnectionStringProvider(
                        new ContentSourcePreviewMappingsRepository(new SimpleConnectionStringProvider(configurationDbConnectionString))),
                    new SmartPreviewsLogManager());
                manager.UpgradeStorage();
            }
            else if (storageType == StorageType.Amazon)
            {
                m_Log.Debug("Upgrading Amazon storage.");
                // This is wired the same way as the Azure branch, using the Amazon provider and
                // manager.
                var manager = new AmzStorageManager(new AmzStorageConnectionStringProvider(
                        new ContentSourcePreviewMappingsRepository(new SimpleConnectionStringProvider(configurationDbConnectionString))),
                    new SmartPreviewsLogManager());
                manager.UpgradeStorage();
            }
            else // SqlServer
            {
                var previewDatabases = GetPreviewDatabases(configurationDbConnectionString);
                // Databases are upgraded one by one; a failure stops the rest and leaves earlier
                // upgrades applied.
                foreach (var pd in previewDatabases)
                {
                    // The database name in the description comes from the connection string's
                    // Initial Catalog. For example, Initial Catalog=Previews1 gives "Preview cache
                    // database [Previews1]". A malformed connection string makes the builder throw
                    // here, before any upgrade of this database.
                    string desc = string.Format("Preview cache database [{0}]",
                                        new SqlConnectionStringBuilder(pd.ConnectionString).InitialCatalog);
                    m_Log.Debug(string.Format("Upgrading SQL Server preview database '{0}'.", desc));
                    VersionManager.UpgradeDatabase(DatabaseType.PreviewCache, pd.ConnectionString, desc);
                }
            }
        }

        /// <summary>
        /// Each call builds a new repository on the configuration connection string and returns all
        /// the preview databases it holds.
        /// </summary>
        public static IEnumerable<PreviewDatabase> GetPreviewDatabases(string configurationDbConnectionString)
        {
            PreviewDatabasesRepository reposytory = new PreviewDatabasesRepository(new SimpleConnectionStringProvider(configurationDbConnectionString));
            return reposytory.GetAll();
        }

        private static string GetUserProfilesConnectionString(string configurationDbConnectionString)
        {
            var cspManager = new UserProfilesConnectionStringProvider();
            // The provider must be initialised with the configuration connection string before
            // GetConnectionString is called.
            cspManager.Initialize(configurationDbConnectionString);
            return cspManager.GetConnectionString();
        }

    }

}
