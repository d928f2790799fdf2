/*
 * Supplies the user profiles database connection string. It opens configuration storage from a
 * given configuration connection string and reads one encrypted parameter. It then decrypts that
 * value with MultiServerEncryptor and normalises it through SqlConnectionStringBuilder.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.ConfigurationStorageDAL;
using Microsoft.Data.SqlClient;

using SmartPreview.Common.Security;

namespace RallaRen.Longitude.Common.UserProfiles
{
	/// <summary>
	/// Provides the connection string to the managed properties database
	/// </summary>
	public class UserProfilesConnectionStringProvider : ISqlConnectionStringProvider
	{
		private string m_ConnectionString;
		private const string USER_PROFILES_CONNECTION_STRING_PARAMETER_NAME = "UserProfilesDatabaseConnectionString";

		/// <summary>
		/// Leaves the connection string null until Initialize is called.
		/// </summary>
		public UserProfilesConnectionStringProvider()
		{
		}

		public UserProfilesConnectionStringProvider(ISqlConnectionStringProvider configurationConnectionStringProvider)
		{
			Initialize(configurationConnectionStringProvider.GetConnectionString());
		}

    		public void Initialize(string configurationConnectionString)
		{
			IConfigurationStorage configurationStorage = ConfigurationStorageFactory.GetInstance(configurationConnectionString);
			this.m_ConnectionString = UpdateConnectionString(MultiServerEncryptor.Decrypt(configurationStorage.GetConfigurationParameterValue(USER_PROFILES_CONNECTION_STRING_PARAMETER_NAME)));
		}

		public string GetConnectionString()
		{
			return this.m_ConnectionString;
		}

		/// <summary>
		/// Round-trips the text through the builder to normalise its format; if the text cannot be
		/// parsed, it is returned unchanged instead of throwing.
		/// </summary>
		private static string UpdateConnectionString(string connectionString)
		{
			try
			{
				var builder = new SqlConnectionStringBuilder(connectionString);
				return builder.ConnectionString;
			}
			catch
			{
				return connectionString;
			}
		}
	}
}
