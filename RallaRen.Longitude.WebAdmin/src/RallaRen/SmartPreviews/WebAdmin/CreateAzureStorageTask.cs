/*
 * Sets up Azure-backed storage. Start creates the configuration and user profile databases,
 * records Azure as the storage type, creates the storage through AzureStorageManager and registers
 * the preview cache database with the storage account connection string. It then saves the
 * configuration database into ServerSettings, reloads the current farm and rebuilds the Unity
 * containers so the new settings take effect. Start has no catch of its own, so exceptions reach
 * the caller unchanged. The exception is UpdateConfigXml, which wraps its failures in
 * InvalidOperationException.
 */
using System;
using System.Web;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.WebAdmin.Mvc.Infrastructure;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Management;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using RallaRen.SmartPreviews.WebAdmin.Classes;
using log4net;

namespace RallaRen.SmartPreviews.WebAdmin
{
	public class CreateAzureStorageTask : IBusinessTransaction
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(CreateAzureStorageTask));
		private readonly string _configurationDbConnectionString;
		private readonly string _azureStorageAccountConnectionString;
		private readonly string _userProfilesDbConnectionString;
		private readonly string _contentSourceName;
		private readonly HttpApplicationState _httpApplication;
		/// <summary>
		/// Same script set as the Amazon task.
		/// </summary>
		private readonly DatabaseCreationHelper _databaseCreationHelper =
			new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance,
				DatabaseScripts.CreateConfigurationDatabase,
				DatabaseScripts.CreateUserProfileDatabaseInstance,
				DatabaseScripts.CreateUserProfileDatabase,
				DatabaseScripts.CreatePreviewCacheDatabase,
				DatabaseScripts.DeleteConfigurationDatabase,
				DatabaseScripts.DeletePreviewCacheDatabase,
				DatabaseScripts.RegisterPreviewCacheDatabase,
				DatabaseScripts.RegisterUserProfilesDatabase);

		public CreateAzureStorageTask(string configurationDbConnectionString, string azureStorageAccountConnectionString,
			string userProfilesDbConnectionString, string contentSourceName, HttpApplicationState httpApplication)
		{
			_logger.Debug("[ctor] Azure storage initialization task created.");

			_configurationDbConnectionString = configurationDbConnectionString;
			_azureStorageAccountConnectionString = azureStorageAccountConnectionString;
			_userProfilesDbConnectionString = userProfilesDbConnectionString;
			_contentSourceName = contentSourceName;
			_httpApplication = httpApplication;
		}

		public void Start()
		{
			// The databases are created before the storage account connection string is used at
			// all.
			_logger.Debug("Azure storage initialization task started.");

			//create configuration and user profiles database
			_databaseCreationHelper.CreateDatabases(_configurationDbConnectionString, _userProfilesDbConnectionString,
				_contentSourceName);

			//set storage type depending on type
			var configurationRepository =
				new ConfigurationSettingsRepository(new SimpleConnectionStringProvider(_configurationDbConnectionString));

			// Must come before RefreshContainers, which names the storage-specific container after
			// the stored type.
			configurationRepository.SetStorageType(DAL.Repositories.StorageType.Azure);

			_logger.Debug("Configuration and user profile databases have been created.");

			//Creating storage
			var azureManager =
				new AzureStorageManager(_azureStorageAccountConnectionString, new SmartPreviewsLogManager());
			// Uses the same connection string that is registered as the preview cache in the next
			// step.
			azureManager.CreateStorage();

			//register preview cache
			_databaseCreationHelper.RegisterPreviewCacheDatabase(_configurationDbConnectionString, _azureStorageAccountConnectionString,
				_contentSourceName);

			_logger.Debug("Azure storage successfully initialized and registered.");

			//update configuration file
			UpdateConfigXml();

			_logger.Debug("Configuration updated appropriately.");

			// Refresh the cached farm object to pick-up the new settings
			FarmManager.ReloadCurrentFarm();

			//refresh unity containers
			UnityHelper.RefreshContainers(_httpApplication);

			_logger.Debug("Farm configuration has been refreshed successfully.");

			_logger.Debug("Azure storage initialization task completed successfully.");
		}

		/// <summary>
		/// Leaves everything that Start created in place.
		/// </summary>
		public void Rollback()
		{
		}

		private void UpdateConfigXml()
		{
			try
			{
				var database = new DatabaseConfigurationSection(_configurationDbConnectionString);
				// Validation comes before the assignment, so a failing section leaves
				// ServerSettings.Current unchanged and nothing is saved.
				database.Validate();

				ServerSettings.Current.Database = database;
				// Persists the new database section; the farm reload in Start runs only after this
				// succeeds.
				ServerSettings.Current.Save();
			}
			catch (Exception ex)
			{
				// The original error stays available as the inner exception.
				throw new InvalidOperationException("Error during updating configuration file", ex);
			}
		}
	}
}
