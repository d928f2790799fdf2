/*
 * Creates and registers a set of SQL Server databases from script texts passed to the constructor.
 * CreateDatabases runs the configuration, user-profile and optional preview-cache steps in that
 * order. Each step fills placeholders in its scripts with database names, a data-file directory or
 * encrypted connection strings, splits the text into batches on GO, and runs the batches over one
 * connection. The configuration step stores the server's data directory in m_DefaultDataPath for
 * later steps. The user-profile and preview databases are registered by scripts run against the
 * configuration database. Static helpers test connections and read or save a license through
 * stored procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

using log4net;

using SmartPreview.Common.Security;

namespace RallaRen.Longitude.Administration
{
    public class DatabaseCreationHelper
    {
        #region Members

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(DatabaseCreationHelper));

        /// <summary>
        /// Used only to prove a connection can open and run a query against the database; the count
        /// itself is discarded.
        /// </summary>
        private const string CheckConnectionQuery = "select count(*) from sysobjects";
        /// <summary>
        /// {0} is the database name with ] doubled for bracket quoting. Type 0 selects a data file
        /// rather than a log file, and that file's physical path gives the directory for new data
        /// files.
        /// </summary>
        private const string GetDefaultDataFilePathAltQuery = "SELECT TOP 1 physical_name FROM [{0}].sys.database_files WHERE [type] = 0";

        // Templates for database scripts
        private const string DatabaseNameTemplate = "#DATABASENAME#";
        /// <summary>
        /// Placeholders come in two styles. The configuration, preview and registration scripts use
        /// #NAME# tokens, and the user-profile scripts use $(Name) tokens. The preview creation
        /// script uses #DATABASENAME# together with $(DefaultDataPath).
        /// </summary>
        private const string DBProjectDatabaseNameTemplate = "$(DatabaseName)";
        private const string DBProjectDefaultDataPathTemplate = "$(DefaultDataPath)";
        private const string PreviewDatabaseTemplate = "#PREVIEWDATABASENAME#";
        private const string ConfigurationDatabaseTemplate = "#CONFIGURATIONDATABASENAME#";
        private const string UserProfileDatabaseTemplate = "#USERPROFILESDATABASENAME#";
        private const string ContentSourceNameTemplate = "#CONTENTSOURCENAME#";
        private const string PreviewDatabaseConnectionStringTemplate = "#PREVIEWDATABASECONNECTIONSTRING#";
        private const string UserProfilesDatabaseConnectionStringTemplate = "#USERPROFILESDATABASECONNECTIONSTRING#";

        // Constant values
        private const string MasterDatabase = "master";
        /// <summary>
        /// Scripts are split on a standalone GO followed by whitespace or a newline, case-insensitive. A GO at
        /// the very end of a script with nothing after it is not matched.
        /// </summary>
        private const string ScriptSplitTemlate = @"\bGO[\n\s]";

        // Queries
        private const string TestDBCreatorRoleScript = "EXEC sp_helpsrvrolemember @srvrolename  = 'dbcreator'";

        // Error messages
        private const string DatabaseCreationErrorMessage = "Error during database creation";
        private const string ParameterNullOrEmptyErrorMessage = "Parameter cannot be null or empty";

        // Other
        private const string ErrorResult = "-1";

        /// <summary>
        /// Script texts are fixed at construction. Each method works on a copy produced by Replace,
        /// so the same instance can run the scripts again with other names.
        /// </summary>
        private readonly string m_ConfigurationDatabaseCreationScript;
        private readonly string m_ConfigurationDatabaseScript;
        private readonly string m_PreviewCacheDatabaseScript;
        private readonly string m_UserProfileDatabaseCreationScript;
        private readonly string m_UserProfileDatabaseScript;
        private readonly string m_DeleteAllDataScript;
        private readonly string m_DeletePreviewCacheDbScript;
        private readonly string m_RegisterPreviewCacheDbScript;
        private readonly string m_RegisterUserProfilesDbScript; 
        /// <summary>
        /// Set by CreateConfigurationDb from the server's data directory and reused by later
        /// creation steps on the same instance. It is looked up again whenever it is still null or
        /// empty.
        /// </summary>
        private string m_DefaultDataPath;

        /// <summary>
        /// Checked only between the steps of CreateDatabases. A step that is already running
        /// completes; the next check then throws, and the databases are dropped.
        /// </summary>
        public bool CancelCreation { get; set; }

        #endregion

        #region Constructor

        public DatabaseCreationHelper(
            string configurationDatabaseCreationScript,
            string configurationDatabaseScript,
            string userProfileDatabaseCreationScript,
            string userProfileDatabaseScript,
            string previewCacheDatabaseScript,
            string deleteAllDataScript,
            string deletePreviewCacheDbScript,
            string registerPreviewCacheDbScript,
            string registerUserProfileDatabaseScript)
        {
            // Each script must be non-null and non-empty. The first one that fails, in parameter
            // order, throws an ArgumentException naming that parameter.
            CancelCreation = false;

            #region Parameters check
            if (string.IsNullOrEmpty(configurationDatabaseCreationScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "configurationDatabaseCreationScript");
            }
            if (string.IsNullOrEmpty(configurationDatabaseScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "configurationDatabaseScript");
            }
            if (string.IsNullOrEmpty(userProfileDatabaseCreationScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "userProfileDatabaseCreationScript");
            }
            if (string.IsNullOrEmpty(userProfileDatabaseScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "userProfileDatabaseScript");
            }
            if (string.IsNullOrEmpty(previewCacheDatabaseScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "previewCacheDatabaseScript");
            }
            if (string.IsNullOrEmpty(deleteAllDataScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "deleteAllDataScript");
            }
            if (string.IsNullOrEmpty(deletePreviewCacheDbScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "deletePreviewCacheDbScript");
            }
            if (string.IsNullOrEmpty(registerPreviewCacheDbScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "registerPreviewCacheDbScript");
            }
            if (string.IsNullOrEmpty(registerUserProfileDatabaseScript))
            {
                throw new ArgumentException(ParameterNullOrEmptyErrorMessage, "registerUserProfileDatabaseScript");
            }
            #endregion

            m_ConfigurationDatabaseCreationScript = configurationDatabaseCreationScript;
            m_ConfigurationDatabaseScript = configurationDatabaseScript;
            m_UserProfileDatabaseCreationScript = userProfileDatabaseCreationScript;
            m_UserProfileDatabaseScript = userProfileDatabaseScript;
            m_PreviewCacheDatabaseScript = previewCacheDatabaseScript;
            m_DeleteAllDataScript = deleteAllDataScript;
            m_DeletePreviewCacheDbScript = deletePreviewCacheDbScript;
            m_RegisterPreviewCacheDbScript = registerPreviewCacheDbScript;
            m_RegisterUserProfilesDbScript = registerUserProfileDatabaseScript;
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Determines whether the database exists for the specified connection string.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns>
        /// 	<c>true</c> if the database exists; otherwise, <c>false</c>.
        /// </returns>
        public static bool DatabaseExists(string connectionString)
        {
            // Any exception gives false, so an unreachable server, a failed login and a missing
            // database all look the same. The cause appears only in the log.
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(CheckConnectionQuery, conn))
                    {
                        conn.Open();
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                m_Log.Error(exc.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Determines whether [the user defined in the connection string] [has the permissions to create the Longitude databases] [with the specified connection string].
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>
        /// 	<c>true</c> if [has permissions] [with the specified connection string]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsConnectionStringValid(string connectionString, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Checks against master because the target database may not exist yet. An empty result
            // means the string could not be parsed.
            string masterConnString = ConnectionStringHelper.GetMasterConnectionString(connectionString);
            if (string.IsNullOrEmpty(masterConnString))
            {
                errorMessage = string.Format("Connection string '{0}' has invalid format.", connectionString);
                return false;
            }
            try
            {
                using (SqlConnection conn = new SqlConnection(masterConnString))
                {
                    using (SqlCommand cmd = new SqlCommand(TestDBCreatorRoleScript, conn))
                    {
                        conn.Open();
                        cmd.CommandType = CommandType.Text;
                        // For a SQL login this is the user ID. With integrated security it is the
                        // Windows identity this process runs as, such as DOMAIN\svc.
                        string userName = ConnectionStringHelper.GetUserName(masterConnString);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Compared with ordinary string equality, so case must match
                                // exactly. The method returns on the first matching member of the
                                // dbcreator role and reports failure only after every row has been
                                // read.
                                if (((string)reader["MemberName"]) == userName)
                                {
                                    return true;
                                }
                            }

                            errorMessage = string.Format("User '{0}' is not in the 'dbcreator' role.", userName);
                            return false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, including a failed login or a missing MemberName column, ends here
                // with a generic message. The details go to the log.
                m_Log.Error(exc.ToString());
                errorMessage = string.Format("Could not connect to the database. See log for more details.");
                return false;
            }
        }

        public string GetServer(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            return builder.DataSource;
        }

        /// <summary>
        /// Gets the database from the connection string.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        public string GetDatabase(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Order matters: the configuration database must exist first because the user-profile and
        /// preview steps register themselves in it. A null preview connection string skips the
        /// preview step.
        /// </summary>
        public void CreateDatabases(string connectionStringConfigurationDb, string connectionStringUserProfilesDb, string connectionStringPreviewDb, string contentSourceName)
        {
            try
            {
                CreateConfigurationDb(connectionStringConfigurationDb);
                // Cancellation is raised as an exception so that it takes the same cleanup path as
                // a real failure.
                if (CancelCreation)
                    throw new Exception("Databases creation cancelled");

                CreateUserProfilesDatabase(connectionStringConfigurationDb, connectionStringUserProfilesDb);
                if (CancelCreation)
                    throw new Exception("Databases creation cancelled");

                if (connectionStringPreviewDb != null)
                {
                    CreatePreviewCacheDatabase(connectionStringConfigurationDb, connectionStringPreviewDb, contentSourceName);
                    if (CancelCreation)
                        throw new Exception("Databases creation cancelled");
                }
            }
            catch (Exception exc)
            {
                // Any failure, cancellation included, drops every database named in the arguments
                // and rethrows the error wrapped. If the drop script itself throws, that exception
                // escapes instead of the wrapped one.
                m_Log.Error(DatabaseCreationErrorMessage, exc);
                DropDatabases(connectionStringConfigurationDb, connectionStringUserProfilesDb, connectionStringPreviewDb);
                throw new Exception("CreateDatabases method failed.", exc);
            }
        }

        /// <summary>
        /// Behaves like the four-argument overload with no preview-cache database.
        /// </summary>
        public void CreateDatabases(string connectionStringConfigurationDb, string connectionStringUserProfilesDb, string contentSourceName)
        {
            CreateDatabases(connectionStringConfigurationDb, connectionStringUserProfilesDb, null, contentSourceName);
        }

        /// <summary>
        /// Runs one combined delete script against the configuration database connection. The
        /// preview placeholder is filled only when a preview string was given; otherwise it stays
        /// in the script text as it is.
        /// </summary>
        private void DropDatabases(string configurationDbConnectionString, string userProfilesDbConnectionString, string previewCacheDbConnectionString)
        {
            string script = m_DeleteAllDataScript.Replace(ConfigurationDatabaseTemplate, GetDatabaseNameFromConnectionString(configurationDbConnectionString));
            if (previewCacheDbConnectionString != null)
                script = script.Replace(PreviewDatabaseTemplate, GetDatabaseNameFromConnectionString(previewCacheDbConnectionString));
            script = script.Replace(UserProfileDatabaseTemplate, GetDatabaseNameFromConnectionString(userProfilesDbConnectionString));

            ExecuteSqlScript(configurationDbConnectionString, script);
        }

        private void CreateConfigurationDb(string connectionString)
        {
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            // The configuration scripts use the #DATABASENAME# token, filled with the catalog
            // named in the connection string.
            string script = m_ConfigurationDatabaseCreationScript.Replace(DatabaseNameTemplate, connectionStringBuilder.InitialCatalog);

            // The creation script runs against master because the target database does not exist
            // yet. The schema script then runs against the new database itself.
            ExecuteSqlScript(GetMasterDatabaseConnectionString(connectionString), script);

            // Empties all connection pools, so the next connection to the new database is opened
            // fresh rather than taken from a pool.
            SqlConnection.ClearAllPools();
            
            script = m_ConfigurationDatabaseScript.Replace(DatabaseNameTemplate, connectionStringBuilder.InitialCatalog);
            // After the schema is in place, the data directory is read through a master
            // connection. It therefore comes from master's own data file and is reused by the
            // later steps.
            ExecuteSqlScript(connectionString, script);

            // Load instance-specific details
            m_DefaultDataPath = GetDefaultDataFilePath(GetMasterDatabaseConnectionString(connectionString));
        }

        /// <summary>
        /// Runs the delete script against the preview database's own connection, with
        /// #DATABASENAME# set to its catalog.
        /// </summary>
        public void DeletePreviewDatabase(string connectionString)
        {
            string script = m_DeletePreviewCacheDbScript.Replace(DatabaseNameTemplate, GetDatabaseNameFromConnectionString(connectionString));
            ExecuteSqlScript(connectionString, script);
        }

        /// <summary>
        /// Falls back to reading the data directory through this database's master connection when
        /// the configuration step did not set it.
        /// </summary>
        private void CreateUserProfilesDatabase(string configurationDbConnectionString, string userProfilesDbConnectionString)
        {
            // It may happen to be NULL
            if (string.IsNullOrEmpty(m_DefaultDataPath))
            {
                m_DefaultDataPath = GetDefaultDataFilePath(GetMasterDatabaseConnectionString(userProfilesDbConnectionString));
            }

            // For example, catalog Profiles and path D:\Data\ would turn
            // $(DefaultDataPath)$(DatabaseName).mdf into D:\Data\Profiles.mdf.
            string script = m_UserProfileDatabaseCreationScript.Replace(DBProjectDatabaseNameTemplate, GetDatabaseNameFromConnectionString(userProfilesDbConnectionString))
                                                                            .Replace(DBProjectDefaultDataPathTemplate, m_DefaultDataPath);

            // Follows the same pattern as the configuration database: create through master, clear
            // the pools, then run the schema script on the new database.
            ExecuteSqlScript(GetMasterDatabaseConnectionString(userProfilesDbConnectionString), script);

            SqlConnection.ClearAllPools();

            script = m_UserProfileDatabaseScript.Replace(DBProjectDatabaseNameTemplate, GetDatabaseNameFromConnectionString(userProfilesDbConnectionString))
                                                                            .Replace(DBProjectDefaultDataPathTemplate, m_DefaultDataPath);

            ExecuteSqlScript(userProfilesDbConnectionString, script);

            // Registration writes the encrypted user-profile connection string into the
            // configuration database, which must therefore already exist.
            RegisterUserProfilesDatabase(configurationDbConnectionString, userProfilesDbConnectionString);
        }

        /// <summary>
        /// Public, so a preview database can be added on its own. Unlike the other steps, its
        /// single script runs only against master, with no separate script on the new database.
        /// </summary>
        public void CreatePreviewCacheDatabase(string configurationDbConnectionString, string previewCacheDbConnectionString, string contentSourceName)
        {
            // It may happen to be NULL
            if (string.IsNullOrEmpty(m_DefaultDataPath))
            {
                m_DefaultDataPath = GetDefaultDataFilePath(GetMasterDatabaseConnectionString(previewCacheDbConnectionString));
            }

            string script = m_PreviewCacheDatabaseScript.Replace(DatabaseNameTemplate, GetDatabaseNameFromConnectionString(previewCacheDbConnectionString))
                .Replace(DBProjectDefaultDataPathTemplate, m_DefaultDataPath);

            ExecuteSqlScript(GetMasterDatabaseConnectionString(previewCacheDbConnectionString), script);

            RegisterPreviewCacheDatabase(configurationDbConnectionString, previewCacheDbConnectionString, contentSourceName);
        }

        private void RegisterUserProfilesDatabase(string configurationDbConnectionString, string userProfileDbConnectionString)
        {
            // The connection string is encrypted with MultiServerEncryptor before it is placed in
            // the script text, so the configuration database receives ciphertext.
            string script = m_RegisterUserProfilesDbScript.Replace(ConfigurationDatabaseTemplate, GetDatabaseNameFromConnectionString(configurationDbConnectionString))
                                              .Replace(UserProfilesDatabaseConnectionStringTemplate, MultiServerEncryptor.Encrypt(userProfileDbConnectionString));

            ExecuteSqlScript(configurationDbConnectionString, script);
        }

        public void RegisterPreviewCacheDatabase(string configurationDbConnectionString, string previewCacheDbConnectionString, string contentSourceName)
        {
            string script = m_RegisterPreviewCacheDbScript.Replace(ConfigurationDatabaseTemplate, GetDatabaseNameFromConnectionString(configurationDbConnectionString));
            script = script.Replace(PreviewDatabaseConnectionStringTemplate, MultiServerEncryptor.Encrypt(previewCacheDbConnectionString));
            // The content source name is inserted into the script text as given.
            script = script.Replace(ContentSourceNameTemplate, contentSourceName);

            ExecuteSqlScript(configurationDbConnectionString, script);
        }

        /// <summary>
        /// Returns the first column of the first row as text. Only a SqlException is logged and
        /// turned into the "-1" result. Other exceptions propagate, including the one raised when
        /// the query returns no rows and the null scalar is converted to text.
        /// </summary>
        public string ExecuteSqlCommand(string connectionString, string sqlCommand)
        {
            try
            {
                // Only the masked copy is logged; the real string is used to connect.
                string safeConnectionString = GetSafeDatabaseConnectionString(connectionString);
                m_Log.DebugFormat("Executing command using connection '{0}': {1}", safeConnectionString, sqlCommand);
                using (var conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(sqlCommand, conn))
                    {
                        conn.Open();
                        cmd.CommandType = CommandType.Text;
                        return cmd.ExecuteScalar().ToString();
                    }
                }
            }
            catch (SqlException e)
            {
                m_Log.Error("Connection is not valid: " + e.ToString());
                return ErrorResult;
            }
        }

        /// <summary>
        /// For example, "CREATE TABLE T(a int)\nGO\nINSERT ..." splits into "CREATE TABLE T(a
        /// int)\n" and "INSERT ...". The GO and the one whitespace character after it are removed.
        /// </summary>
        private static List<string> GetCommands(string dataSql)
        {
            return new List<string>(Regex.Split(dataSql, ScriptSplitTemlate, RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Updates the license in database.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="license">The license.</param>
        /// <exception cref="System.Exception">Throws exception on error</exception>
        public static void UpdateLicense(string connectionString, string license)
        {
            // Calls the SaveLicense stored procedure with the key as @lKey. Any failure is
            // rethrown, wrapped with the procedure name.
            string sqlcommand = "SaveLicense";
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sqlcommand, conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@lKey", license));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception(string.Format("Error during executing: {0}", sqlcommand), exc);
            }
        }

        /// <summary>
        /// Gets the license.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        public static string GetLicense(string connectionString)
        {
            // Returns the LicenseKey of the first row only. No rows, or any exception, gives an
            // empty string, and exceptions are not logged.
            string sqlcommand = "GetLicense";
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(sqlcommand, conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                return dr["LicenseKey"].ToString();
                            }
                        }
                    }
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }

        }

        private void ExecuteSqlScript(string databaseConnectionString, string script)
        {
            // Holds the batch being run so the wrapped exception can show it. It stays empty if
            // splitting the script or opening the connection fails.
            string currentSqlCommand = string.Empty;
            try
            {
                List<string> commands = GetCommands(script);
                string safeConnection = GetSafeDatabaseConnectionString(databaseConnectionString);

                m_Log.DebugFormat("About to execute {0} commands using database connection '{1}'.", commands.Count, safeConnection);

                // All batches share one connection and no transaction, so batches that ran before
                // a failure stay applied.
                using (var conn = new SqlConnection(databaseConnectionString))
                {
                    conn.Open();

                    foreach (string command in commands)
                    {
                        m_Log.DebugFormat("Executing command using connection '{0}': {1}", safeConnection, command);
                        currentSqlCommand = command;
                        using (var cmd = new SqlCommand(command, conn))
                        {
                             cmd.CommandTimeout = 60; // Need it for slow internet connections (fresh installs).
                             cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The wrapped message includes the text of the batch that failed.
                throw new Exception(string.Format("Error during executing the command: {0}", currentSqlCommand), exc);
            }
        }

        /// <summary>
        /// Runs the data-file query against the database named in the string, which is master for
        /// every caller here, and returns its directory with a trailing separator. For example,
        /// D:\Data\master.mdf gives D:\Data\ on Windows. If the query yields "-1", GetDirectoryName
        /// returns an empty string and only the separator is returned.
        /// </summary>
        private string GetDefaultDataFilePath(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            // Escaping ] as ]] keeps a name that contains a bracket valid inside the [{0}] quoting
            // of the query.
            string database = builder.InitialCatalog;

            // Sql 2008
            string filePath = Path.GetDirectoryName(ExecuteSqlCommand(connectionString, string.Format(GetDefaultDataFilePathAltQuery, (database ?? string.Empty).Replace("]", "]]"))));

            char dir = Path.DirectorySeparatorChar;

            return filePath + dir;
        }
        #endregion

        /// <summary>
        /// Keeps the same server and credentials and switches the catalog to master. Unlike
        /// ConnectionStringHelper's version, this throws on an unparsable string and leaves pooling
        /// as given.
        /// </summary>
        private static string GetMasterDatabaseConnectionString(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = MasterDatabase
            }.ConnectionString;
        }

        private static string GetDatabaseNameFromConnectionString(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog;
        }

        /// <summary>
        /// Builds a copy of the string for logging, with any password replaced by asterisks. A
        /// string without a password comes back only in the builder's normalized form.
        /// </summary>
        private static string GetSafeDatabaseConnectionString(string databaseConnectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(databaseConnectionString);
            if(!string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "*****";
            }

            return builder.ToString();
        }
    }
}
