/*
 * Sets up Amazon-backed storage for the web admin. Start first checks the Amazon connection string
 * and bucket name. It then creates the configuration and user profile databases, records Amazon as
 * the storage type, creates the storage and registers the preview cache database. Next it saves
 * the configuration database into ServerSettings, reloads the current farm and rebuilds the Unity
 * containers from the stored settings. The connection string is read as four semicolon-separated
 * parts, with the bucket name third. Any failure in Start is logged and rethrown as a plain
 * Exception that carries the inner exception's message when there is one.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Longitude.Administration;
using log4net;
using RallaRen.Longitude.WebAdmin.Mvc.Infrastructure;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;

namespace RallaRen.SmartPreviews.WebAdmin.Classes
{
	public class CreateAmazonStorageTask : IBusinessTransaction
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(CreateAmazonStorageTask));
		private readonly string _configurationDbConnectionString;
		private readonly string _userProfilesDbConnectionString;
		private readonly string _amazonConnectionString;
		private readonly string _contentSourceName;
		private readonly HttpApplicationState _httpApplication;
		/// <summary>
		/// Built with the same script set as the Azure task; Start uses it to create the databases
		/// and to register the preview cache.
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

		public CreateAmazonStorageTask(string configurationDbConnectionString, string userProfilesDbConnectionString,
			string amazonConnectionString, string contentSourceName, HttpApplicationState httpApplication)
		{
			Logger.Debug("[ctor] Amazon storage initialization task created.");

			_configurationDbConnectionString = configurationDbConnectionString;
			_userProfilesDbConnectionString = userProfilesDbConnectionString;
			_amazonConnectionString = amazonConnectionString;
			_contentSourceName = contentSourceName;
			_httpApplication = httpApplication;
		}

		public void Start()
		{
			try
			{
				Logger.Debug("Amazon storage initialization task started.");
				// This runs before the part-count check. A string without exactly four parts
				// therefore yields an empty bucket name and fails here with the length message
				// rather than the format message.
				CheckAmazonConnectionStringInDetails();
				CheckAmazonConnectionString();
				// The manager is created and its bucket calls are made before any database is
				// created, so an exception from them stops Start before that step.
				var awsManager = new AmzStorageManager(_amazonConnectionString, new SmartPreviewsLogManager());
				awsManager.ValidateBacket();
				awsManager.BacketExists();
				// create configuration and user profiles database
				_databaseCreationHelper.CreateDatabases(_configurationDbConnectionString, _userProfilesDbConnectionString,
					_contentSourceName);

				// set storage type to Amazon
				var configurationRepository =
					new ConfigurationSettingsRepository(new SimpleConnectionStringProvider(_configurationDbConnectionString));

				// UnityHelper later reads this stored type to name the storage-specific container,
				// so it must be set before RefreshContainers runs.
				configurationRepository.SetStorageType(DAL.Repositories.StorageType.Amazon);

				Logger.Debug("Configuration and user profile databases have been created.");

				//// Creating storage using AmzStorageManager
				awsManager.CreateStorage();

				// register preview cache in "our" configuration and user profile database
				_databaseCreationHelper.RegisterPreviewCacheDatabase(_configurationDbConnectionString, _amazonConnectionString,
					_contentSourceName);

				Logger.Debug("Amazon storage successfully initialized and registered.");

				// update configuration file
				UpdateConfigXml();

				Logger.Debug("Configuration updated appropriately.");

				// Refresh the cached farm object to pick-up the new settings
				FarmManager.ReloadCurrentFarm();

				// refresh unity containers
				UnityHelper.RefreshContainers(_httpApplication);

				Logger.Debug("Farm configuration has been refreshed successfully.");

				Logger.Debug("Amazon storage initialization task completed successfully.");
			}
			catch (Exception e)
			{
				// Errors that UpdateConfigXml wraps report the inner cause's text here; exceptions
				// without an inner exception report their own message.
				string exceptionMessage = e.InnerException?.Message;
				if (exceptionMessage == null)
				{
					exceptionMessage = e.Message;
				}
				Logger.Error(exceptionMessage);
				// Only the message text is carried over; the original exception, its type and its
				// stack are not attached.
				throw new Exception(exceptionMessage);
			}
		}

		public void Rollback()
		{
		}

		private void CheckAmazonConnectionStringInDetails()
		{
			CheckValidBucketName(GetBacketName());
		}

		/// <summary>
		/// Applies the checks in order and throws on the first failure. For example, "my-bucket"
		/// has 9 characters, only allowed symbols, no edge hyphen, no double dot and is not four
		/// digit runs, so it passes all five.
		/// </summary>
		private static void CheckValidBucketName(string bucketName)
		{
			// Bucket name must be between 3 and 63 characters long.
			if (bucketName.Length < 3 || bucketName.Length > 63)
			{
				throw new Exception("Error: Bucket name must be between 3 and 63 characters long.");
			}

			// Bucket name can only contain lowercase letters, numbers, dots, and hyphens.
			if (!Regex.IsMatch(bucketName, @"^[a-z0-9.-]+$"))
			{
				throw new Exception("Error: Bucket name can only contain lowercase letters, numbers, dots, and hyphens.");
			}

			// Bucket name must not start or end with a hyphen.
			if (bucketName.StartsWith("-") || bucketName.EndsWith("-"))
			{
				throw new Exception("Error: Bucket name must not start or end with a hyphen.");
			}

			// Bucket name must not contain two adjacent dots.
			if (bucketName.Contains(".."))
			{
				throw new Exception("Error: Bucket name must not contain two adjacent dots.");
			}

			// Bucket name must not be formatted as an IP address.
			if (Regex.IsMatch(bucketName, @"^\d+\.\d+\.\d+\.\d+$"))
			{
				// Reached for names made of four digit runs joined by dots, which the earlier
				// character check still allows.
				throw new Exception("Error: Bucket name must not be formatted as an IP address.");
			}
		}

		private void CheckAmazonConnectionString()
		{
			// Counts parts only; "a;;b;c" still passes, because Split keeps empty entries.
			if (_amazonConnectionString.Split(';').Length != 4)
			{
				throw new Exception(
					"Amazon connection string has a wrong format, take a look at the pattern\nYOUR_ACCESS_KEY;YOUR_SECRET_KEY;YOUR_BUCKET_NAME;REGION_ENDPOINT");
			}
		}

		private string GetBacketName()
		{
			var parts = _amazonConnectionString.Split(';');
			if (parts.Length == 4)
			{
				// Index 2 is the third part, matching the pattern shown in the format error.
				return parts[2];
			}

			return "";
		}

		private void UpdateConfigXml()
		{
			try
			{
				var database = new DatabaseConfigurationSection(_configurationDbConnectionString);
				// Validation runs before the assignment, so a failing section never replaces the
				// current database settings and nothing is saved.
				database.Validate();

				ServerSettings.Current.Database = database;
				ServerSettings.Current.Save();
			}
			catch (Exception ex)
			{
				// Wraps the cause so that Start's catch reports the inner message.
				throw new InvalidOperationException("Error during updating configuration file", ex);
			}
		}
	}
}
