using RallaRen.Library.DAL.Configuration;
using System.Text.RegularExpressions;
using System.Configuration;
using Microsoft.Data.SqlClient;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using log4net;
using SmartPreview.Common.Security;


namespace RallaRen.Library.DAL.Repositories.Configuration
{
	/// <summary>
	/// Helper class for database routine tasks.
	/// </summary>
	public class DatabaseHelper
	{
		#region Events

		/// <summary>
		/// Subscribers receive each batch's position before it runs. The empty default delegate
		/// lets the event be raised with no null check.
		/// </summary>
		internal static event EventHandler<ScriptIsRunEventArgs> ScriptIsRun = delegate { };

		#endregion

		#region Private

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(DatabaseHelper));

		/// <summary>
		/// Regex template for split sql string by batches
		/// </summary>
        private const string SCRIPT_SPLIT_TEMLATE = @"\bGO[\n\s]";

		/// <summary>
		/// Master database name
		/// </summary>
		private const string MASTER_DATABASE = "master";

		/// <summary>
		/// Template to get target database name from scripts
		/// </summary>
		private const string DB_PROJECT_DATABASE_NAME_TEMPLATE = "$(DatabaseName)";

		/// <summary>
		/// Template to get target database server name from scripts
		/// </summary>
		private const string DB_PROJECT_DATABASE_SERVER_NAME_TEMPLATE = "$(DatabaseServerName)";

		/// <summary>
		/// Template to get target database folder from scripts
		/// </summary>
		private const string DB_PROJECT_DEFAULT_DATA_PATH_TEMPLATE = "$(DefaultDataPath)";

		/// <summary>
		/// Check database connection query
		/// </summary>
        private const string CHECK_CONNECTION_QUERY = "select count(*) from sysobjects";

		/// <summary>
		/// Get default data file folder query 
		/// </summary>
        private const string GET_DEFAULT_DATA_FILE_PATH_QUERY = "SELECT TOP 1 physical_name FROM sys.database_files WHERE [type] = 0";

		#endregion

		#region Public
        /// <summary>
        /// Returns default folder for database files
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        public static string GetDefaultDataFilePath(string connectionString)
        {
            // This throws if the query yields no row, because ToString is called on a null scalar.
            // An empty string is only reported when the value converts to empty.
            var result = ExecuteScalarSqlCommandText(connectionString, GET_DEFAULT_DATA_FILE_PATH_QUERY);
            if (string.IsNullOrEmpty(result))
            {
                throw new ApplicationException("Default path is not found");
            }
            // Only the folder of the first data file is kept. A trailing separator is added so
            // scripts can append a file name to the $(DefaultDataPath) text directly.
            var path = Path.GetDirectoryName(result);
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Execute scalar command query
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="commandText">Command query</param>
        public static string ExecuteScalarSqlCommandText(string connectionString, string commandText)
        {
            using (var connection = OpenConnection(connectionString))
            {
                using (var command = CreateTextCommand(connection, commandText))
                {
                    // ExecuteScalar returns null for an empty result, so ToString then throws
                    // instead of returning null.
                    return command.ExecuteScalar().ToString();
                }
            }
        }

        /// <summary>
        /// Generate a connection string
        /// </summary>
        /// <param name="server">Server</param>
        /// <param name="database">Database</param>
        /// <returns>connection string</returns>
        public static string GetConnectionString(string server, string database)
        {
            // This always uses Windows integrated security and trusts the server certificate,
            // whatever credentials the caller's original string held.
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, IntegratedSecurity = true, TrustServerCertificate = true };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Get database name
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        public static string GetDatabase(string connectionString)
        {
            var dbBuilder = new SqlConnectionStringBuilder(connectionString);
            return dbBuilder.InitialCatalog;
        }

        /// <summary>
        /// Get data server name
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        public static string GetServer(string connectionString)
        {
            var dbBuilder = new SqlConnectionStringBuilder(connectionString);
            return dbBuilder.DataSource;
        }

        /// <summary>
        /// Check connection status
        /// </summary>
        /// <param name="connectionString">Check connection string</param>
        public static bool DatabaseExists(string connectionString)
        {
            // Any failure counts as "does not exist", including bad credentials or an unreachable
            // server. The cause goes only to the warning log.
            try
            {
                using (var connection = OpenConnection(connectionString))
                {
                    using (var command = CreateTextCommand(connection, CHECK_CONNECTION_QUERY))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Warn(ex.Message, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits sql string to batches
        /// </summary>
        /// <param name="dataSql">Target sql string</param>
        public static List<string> GetCommands(string dataSql)
        {
            // The split needs "GO" followed by a newline or whitespace, matched
            // case-insensitively. A GO at the very end of the script with nothing after it is not
            // matched. A standalone "GO" followed by whitespace inside other text also splits. Blank pieces are
            // dropped.
            return Regex.Split(dataSql, SCRIPT_SPLIT_TEMLATE, RegexOptions.IgnoreCase).Where(command => !string.IsNullOrEmpty(command.Trim())).ToList();
        }

        /// <summary>
        /// Executs sql script
        /// </summary>
        /// <param name="script">Sql script</param>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="timeout">Timeout</param>
        public static void ExecuteScript(string script, string connectionString, int timeout)
        {
            // The name and server are substituted from the original string, before it may be
            // swapped for master. This keeps $(DatabaseName) pointing at the target even when that
            // database must first be created.
            script = script.Replace(DB_PROJECT_DATABASE_NAME_TEMPLATE, GetDatabase(connectionString));
            script = script.Replace(DB_PROJECT_DATABASE_SERVER_NAME_TEMPLATE, GetServer(connectionString));
            if (!DatabaseExists(connectionString))
            {
                // When the target database cannot be reached, the script runs against master on
                // the same server, which allows create-database scripts to work.
                var masterBuilder = new SqlConnectionStringBuilder(connectionString);
                if (masterBuilder.IntegratedSecurity)
                {
                    connectionString = GetConnectionString(GetServer(connectionString), MASTER_DATABASE);
                }
                else
                {
                    masterBuilder.InitialCatalog = MASTER_DATABASE;
                    connectionString = masterBuilder.ConnectionString;
                }
            }
            // The data path must be read after the master switch, because the query needs a
            // database that can be opened.
            script = script.Replace(DB_PROJECT_DEFAULT_DATA_PATH_TEMPLATE, GetDefaultDataFilePath(connectionString));

            using (var connection = OpenConnection(connectionString))
            {
                var commands = GetCommands(script);
                var commandsCount = commands.Count;
                // All batches share one connection and run in order. A failing batch stops the
                // loop, and earlier batches are not rolled back.
                for (var i = 0; i < commandsCount; i++)
                {
                    var commandText = commands[i];

                    using (var command = CreateTextCommand(connection, commandText))
                    {
                        command.CommandTimeout = timeout;

                        // The progress numbers are 1-based. For example, the third of five batches
                        // reports 3 and 5.
                        ScriptIsRun(null, new ScriptIsRunEventArgs(i + 1, commandsCount));

                        m_Log.DebugFormat(string.Format("Command {0} of {1} is beeing performed. Text is {2}", i + 1, commandsCount, commandText));

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Opens database connection
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <returns>Open connection</returns>
        public static SqlConnection OpenConnection(string connectionString)
        {
            // The caller owns the returned open connection and must dispose it.
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates sql command object
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="commandText">Sql script</param>
        public static SqlCommand CreateTextCommand(SqlConnection connection, string commandText)
        {
            return CreateCommand(connection, commandText, CommandType.Text);
        }

        /// <summary>
        /// Creates command object
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="commandText">Command query</param>
        /// <param name="type">Command type</param>
        public static SqlCommand CreateCommand(SqlConnection connection, string commandText, CommandType type)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.CommandType = type;

            return command;
        }

        /// <summary>
        /// Reads data from LongitudeConfigurations & ContentSourcePreviewMapping table and updates connection strings for specified database
        /// </summary>
        /// <param name="configConnectionString">Connection string</param>
        public static void UpdateConnectionStrings(string configConnectionString)
        {
            if (string.IsNullOrEmpty(configConnectionString))
            {
                return;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder(configConnectionString);
                // This connection and the ones opened in the update helpers are never disposed
                // here.
                var con = OpenConnection(builder.ConnectionString);
                // ToArray forces the reader to finish before the same connection is reused for the
                // second query. A lazy reader still open would block a new command.
                var configDataArray = ReadUserProfileInfo(con).ToArray();
                var previewDataArray = ReadPreviewInfo(con).ToArray();
                // SingleOrDefault throws if the parameter name appears more than once.
                var previewStorageTypeData = configDataArray.SingleOrDefault(x => x.Name == "StorageType");
                var profilesData = configDataArray.SingleOrDefault(x => x.Name == "UserProfilesDatabaseConnectionString");
                UpdateConnectionString(builder, profilesData);
                UpdateUserProfileInfo(configConnectionString, profilesData);

                // Preview mapping strings are only rewritten when no StorageType setting exists.
                if (previewStorageTypeData == null)
                {
                    foreach (var data in previewDataArray)
                    {
                        UpdateConnectionString(builder, data);
                    }
                    UpdatePreviewInfo(configConnectionString, previewDataArray);
                }
            }
            catch (Exception ex)
            {
                m_Log.Warn("UpdateConnectionStrings:\n" + ex.Message, ex);
                throw;
            }
        }

        private static void UpdateConnectionString(SqlConnectionStringBuilder builder, Data data)
        {
            if (data == null)
            {
                return;
            }
            // Only the database name is kept from the stored string. Server and credentials are
            // taken from the configuration connection string.
            var dbBuilder = new SqlConnectionStringBuilder(data.Connection);
            builder.InitialCatalog = dbBuilder.InitialCatalog;
            // The builder is shared across calls, so its InitialCatalog is overwritten on each
            // row.
            data.Connection = builder.ConnectionString;
        }

        private static void UpdateUserProfileInfo(string connectionString, Data data)
        {
            if (data == null)
            {
                return;
            }
            var command = CreateTextCommand(OpenConnection(connectionString), "update LongitudeConfigurations set ParameterValue = @parameterValue where ParameterName = 'UserProfilesDatabaseConnectionString'");
            // Values are stored encrypted, mirroring the Decrypt done on read.
            command.Parameters.AddWithValue("@parameterValue", SingleServerEncryptor.Encrypt(data.Connection) ?? string.Empty);
            command.ExecuteNonQuery();
        }

        private static void UpdatePreviewInfo(string connectionString, IEnumerable<Data> list)
        {
            var con = OpenConnection(connectionString);
            foreach (var data in list)
            {
                var command = CreateTextCommand(con, "update ContentSourcePreviewMapping set ConnectionString = @connectionString where ContentSourceName = @contentSourceName");
                command.Parameters.AddWithValue("@connectionString", SingleServerEncryptor.Encrypt(data.Connection) ?? string.Empty);
                command.Parameters.AddWithValue("@contentSourceName", data.Name ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        private static IEnumerable<Data> ReadUserProfileInfo(SqlConnection conn)
        {
            return ReadFromTable(CreateTextCommand(conn, "select ParameterName, ParameterValue from LongitudeConfigurations"));
        }

        private static IEnumerable<Data> ReadPreviewInfo(SqlConnection conn)
        {
            return ReadFromTable(CreateTextCommand(conn, "select ContentSourceName, ConnectionString from ContentSourcePreviewMapping"));
        }

        private static IEnumerable<Data> ReadFromTable(SqlCommand cmd)
        {
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Both columns are read as strings, so a NULL value throws.
                    yield return new Data{Name = reader.GetString(0), Connection = SingleServerEncryptor.Decrypt(reader.GetString(1))};
                }
            }
        }
		#endregion
	}

	/// <summary>
	/// Holds a name and the decrypted connection string for one configuration row or mapping row.
	/// </summary>
	internal class Data
	{
		public string Name { get; set; }
		public string Connection { get; set; }
	}
}
