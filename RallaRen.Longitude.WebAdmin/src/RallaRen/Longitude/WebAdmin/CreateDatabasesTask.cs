/*
 * Long-running task that creates the configuration, user profile and preview cache databases, then
 * points this server at the new configuration database. Start runs in order: it creates the
 * databases through the helper, logs the server and database names, and saves the new database
 * section to server settings. It then reloads the current farm and refreshes the Unity containers
 * held in application state. Rollback only sets the helper's CancelCreation flag; this class
 * deletes nothing.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.WebAdmin.Classes;
using RallaRen.Longitude.WebAdmin.Mvc.Infrastructure;
using log4net;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task that represents a long-running task, doing one action - creation of configuration database,
    /// user profile database and preview cache database on the remote SQL server. 
    /// Connection strings are passed in the constructor as parameter values.
    /// Connection strings are formated the below way:
    /// Server=ServerName;Database=MyDatabase;Uid=sql;Pwd=password;
    /// </summary>
    public class CreateDatabasesTask : IBusinessTransaction
	{
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(CreateDatabasesTask));

		private readonly string m_ConfigurationDbConnectionString;
		private readonly string m_UserProfileDbConnectionString;
		private readonly string m_PreviewCacheDbConnectionString;
		private readonly string m_ContentSourceName;

        /// <summary>
        /// Kept from construction because Start runs on a thread started by LongRunningTask, where
        /// HttpContext.Current is null.
        /// </summary>
        private readonly HttpApplicationState _httpApplication;

        /// <summary>
        /// Built from the nine create, delete and register scripts; Rollback sets this helper's
        /// CancelCreation flag.
        /// </summary>
        private readonly DatabaseCreationHelper m_DatabaseHelper = new DatabaseCreationHelper(	
			DatabaseScripts.CreateConfigurationDatabaseInstance,
			DatabaseScripts.CreateConfigurationDatabase,
			DatabaseScripts.CreateUserProfileDatabaseInstance, 
			DatabaseScripts.CreateUserProfileDatabase, 
			DatabaseScripts.CreatePreviewCacheDatabase,
			DatabaseScripts.DeleteConfigurationDatabase,
			DatabaseScripts.DeletePreviewCacheDatabase,
			DatabaseScripts.RegisterPreviewCacheDatabase,
			DatabaseScripts.RegisterUserProfilesDatabase);

        public CreateDatabasesTask(string connectionStringConfigurationDb, string connectionStringUserProfilesDb,
            string connectionStringPreviewDb, string contentSourceName, HttpApplicationState httpApplication)
        {
            m_ConfigurationDbConnectionString = connectionStringConfigurationDb;
            m_UserProfileDbConnectionString = connectionStringUserProfilesDb;
            m_PreviewCacheDbConnectionString = connectionStringPreviewDb;
            m_ContentSourceName = contentSourceName;
            _httpApplication = httpApplication;
        }

		public void Start()
		{
			// An exception here or in any later step propagates out of Start; LongRunningTask then
			// calls Rollback and records the error.
			m_DatabaseHelper.CreateDatabases(m_ConfigurationDbConnectionString, m_UserProfileDbConnectionString,
                m_PreviewCacheDbConnectionString, m_ContentSourceName);

			m_Log.Debug(string.Format(
				"Databases have been created on the server {0}:\n{1}\n{2}\n{3}",
				GetServer(m_ConfigurationDbConnectionString), 
				GetDatabase(m_ConfigurationDbConnectionString),
				GetDatabase(m_UserProfileDbConnectionString),
				GetDatabase(m_PreviewCacheDbConnectionString)));

			UpdateConfigXml();

			m_Log.Debug("Configuration updated appripriately.");

			// The reload and the container refresh run after Save, once ServerSettings.Current
			// holds the new database section.
			FarmManager.ReloadCurrentFarm();

            UnityHelper.RefreshContainers(_httpApplication);

            m_Log.Debug("Farm configuration has been refreshed successfully.");
		}

		public void Rollback()
		{
			m_DatabaseHelper.CancelCreation = true;

			m_Log.Debug("Database creation rollback called.");
		}

		/// <summary>
		/// SqlConnectionStringBuilder throws on a malformed string. For "Server=S;Database=D",
		/// GetServer returns S and GetDatabase returns D.
		/// </summary>
		private static string GetServer(string connectionString)
        {
            var sqlBuilder = new SqlConnectionStringBuilder(connectionString); 
            return sqlBuilder.DataSource;
        }

		private static string GetDatabase(string connectionString)
        {
			var sqlBuilder = new SqlConnectionStringBuilder(connectionString);
			return sqlBuilder.InitialCatalog;
        }

		/// <summary>
		/// Validate runs before the section is assigned, so an invalid connection string leaves
		/// ServerSettings unchanged. Any failure is rethrown with the original exception as the
		/// inner exception.
		/// </summary>
		private void UpdateConfigXml()
		{
			try
			{
				DatabaseConfigurationSection dbSection = new DatabaseConfigurationSection(m_ConfigurationDbConnectionString);
				dbSection.Validate();

				ServerSettings.Current.Database = dbSection;
				ServerSettings.Current.Save();
			}
			catch (Exception ex)
			{
				throw new Exception("Error during updating configuration file", ex);
			}
		}
    }
}
