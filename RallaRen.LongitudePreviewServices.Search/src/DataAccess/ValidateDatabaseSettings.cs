/*
 * Checks that the Longitude configuration, preview cache and user profiles SQL Server databases
 * can be reached with db_owner rights, and turns each outcome into error text.
 * CheckDatabaseSettings checks the databases in a fixed order: configuration first, then each
 * preview cache database listed by the mappings repository, then the user profiles database whose
 * encrypted connection string is read from configuration storage. It stops at the first database
 * that CheckDatabaseSettingsCore does not report as Valid. Each check yields a
 * ValidateDatabaseInfo, and the GetErrorMessageFor overloads map its status onto the message
 * templates kept as constants. The CheckConfigurationDbExists overloads connect to master instead
 * and only ask whether a named database exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;
using Microsoft.Data.SqlClient;
using System.Data;

namespace RallaRen.LongitudePreviewServices.Search.DataAccess
{
    public static class ValidateDatabaseSettings
    {
        #region Constants

        /// <summary>
        /// Sent as the application name in every connection string that BuildConnectionString
        /// produces.
        /// </summary>
        private const string ConnectionStringApplicationName = "Longitude Search Web Parts";

        private const int ConnectionStringPacketSize = 4096;

        /// <summary>
        /// Both queries return -1 as their negative answer, and ExecuteScalar().ToString() is
        /// compared with this string to detect it.
        /// </summary>
        private const string CheckConnectionQueryResultNotDbOwner = "-1";

        /// <summary>
        /// A db_owner gets a row count from sysobjects, which can never be -1, so any other result
        /// reads as Valid; for example, 42 becomes "42" and passes.
        /// </summary>
        private const string CheckConnectionQuery = "IF IS_MEMBER('db_owner') = 1 SELECT COUNT(*) FROM sysobjects ELSE SELECT -1";

        private const string PreviewDatabaseNotAvalableLogMessage = "Preview cache db not available";

        private const string ErrorAccessingDatabaseLogMessage = "Error accessing Longitude database.";

        private const string DatabaseLoginFailedMessage = "Login failed";

        private const string UserProfilesDatabaseNotAvalableLogMessage = "User profiles db not available";

        /// <summary>
        /// DB_ID yields null for an unknown database name, so the query answers 1 when the database
        /// exists and -1 when it does not.
        /// </summary>
        private const string CheckDbExistQuery = "if DB_ID(@dbName) is not null select 1 else select -1";

        private const string CheckDbExistParameterName = "@dbName";

        /// <summary>
        /// Name of the configuration storage parameter that holds the encrypted user profiles
        /// connection string.
        /// </summary>
        private const string UserProfilesDatabaseConnectionStringParameter = "UserProfilesDatabaseConnectionString";

        #region Error messages

        // Legacy messages

        private const string CouldNotAccessDbErrorMessage =
            @"Update failed. Could not access Configuration, Preview or UserProfile database.
Make sure you entered valid connection information.";


        /// <summary>
        /// {0} is filled with the application pool name passed to GetErrorMessageFor.
        /// </summary>
        private const string AccountIsNotDbOwnerErrorMessage =
            @"Update failed. Make sure that the {0} has db_owner rights
for Configuration, Preview and UserProfile databases.";

        // New messages
        private const string UndefinedDbErrorMessage = "Update failed. Error accessing Longitude databases.";

        private const string UnsupportedDbStatusErrorMessage = "Update failed. See log file for details.";
        private const string UnsupportedDbStatusLogMessage = "ValidateDatabaseStatus not supported: {0}";

        /// <summary>
        /// Placeholders: {0} database type, {1} server, {2} connection string, {3} user account,
        /// {4} database name, as GetErrorMessageFor(ValidateDatabaseInfo) supplies them.
        /// </summary>
        private const string CouldNotAccessDbErrorMessageAdv =
@"Update failed. User {3} cannot access to {0} database {4} on server {1}.
Make sure you entered valid connection information. Connection string: {2}.";


        /// <summary>
        /// Placeholders: {0} user account, {1} database type, {2} server, {3} connection string,
        /// {4} database name; this order differs from the access-failure template.
        /// </summary>
        private const string AccountIsNotDbOwnerErrorMessageAdv =
@"Update failed. Make sure that user {0} has db_owner rights
for {1} database {4} on server: {2}. Connection string: {3}.";

        #endregion // Error messages

        #endregion // Constants

        #region ValidateConfigurationDatabase

        public static ValidateDatabaseInfo CheckConfigurationDbExists(string connectionString)
        {
            // The builder is created outside the try, so a malformed connection string throws to
            // the caller instead of becoming CantAccessDb.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            var dbName = sqlConnectionStringBuilder.InitialCatalog;
            // Connecting to master rather than the target catalog lets the check run even when the
            // target database is missing.
            sqlConnectionStringBuilder.InitialCatalog = "master";

            try
            {
                using (SqlConnection con = new SqlConnection(sqlConnectionStringBuilder.ConnectionString))
                {
                    using (SqlCommand command = new SqlCommand(CheckDbExistQuery, con))
                    {
                        // The database name is sent as a parameter rather than concatenated into
                        // the query text.
                        command.Parameters.AddWithValue(CheckDbExistParameterName, (object)dbName ?? string.Empty);
                        // CommandTimeout is in seconds, so a slow server fails the check after one
                        // second.
                        command.CommandTimeout = 1;
                        con.Open();
                        command.CommandType = CommandType.Text;
                        if (command.ExecuteScalar().ToString() == CheckConnectionQueryResultNotDbOwner)
                        {
                            // The returned connection string points at master, because
                            // InitialCatalog was overwritten above.
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb,
                                sqlConnectionStringBuilder.ConnectionString);
                        }
                        else
                        {
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.Valid);
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // Any SqlException, such as a failed login or an unreachable server, is reported
                // the same way as a missing database.
                return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb,
                    sqlConnectionStringBuilder.ConnectionString);
            }
        }

        public static ValidateDatabaseInfo CheckConfigurationDbExists(string serverName, string databaseName)
        {

            // Uses the Windows-authenticated string from BuildConnectionString, so the check runs
            // as the current process identity.
            var connectionString = BuildConnectionString(serverName, "master");

            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand(CheckDbExistQuery, con))
                    {
                        command.Parameters.AddWithValue(CheckDbExistParameterName, (object)databaseName ?? string.Empty);
                        command.CommandTimeout = 1;
                        con.Open();
                        command.CommandType = CommandType.Text;
                        if (command.ExecuteScalar().ToString() == CheckConnectionQueryResultNotDbOwner)
                        {
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb, connectionString);
                        }
                        else
                        {
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.Valid);
                        }
                    }
                }
            }
            catch (SqlException)
            {
                return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb, connectionString);
            }
        }

        #endregion

        #region ValidateDatabaseSettings
        public static ValidateDatabaseInfo CheckDatabaseSettings(IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository, string configurationDbConnnectionString)
        {
            // The shared lock means concurrent callers run their validations one at a time; if a
            // helper throws, the exception leaves the lock and reaches the caller.
            lock (m_SyncRoot)
            {
                ValidateDatabaseInfo result = CheckDatabaseSettingsCore(configurationDbConnnectionString);
                if (result.Status != ValidateDatabaseStatus.Valid)
                {
                    // DatabaseType and DatabaseName are filled in here because
                    // CheckDatabaseSettingsCore only knows the status and connection string.
                    result.DatabaseType = ValidateDatabaseType.Configuration;
                    result.DatabaseName = ValidateDatabaseInfo.GetDatabaseNameFromConnectionString(configurationDbConnnectionString);
                    return result;
                }

                IEnumerable<string> previewDbConnectionStrings = GetPreviewCacheDbConnectionStrings(contentSourcePreviewMappingsRepository, configurationDbConnnectionString);
                // An empty mapping list skips this loop and goes straight to the user profiles
                // check.
                foreach (string previewDbConnectionString in previewDbConnectionStrings)
                {
                    result = CheckDatabaseSettingsCore(previewDbConnectionString);
                    if (result.Status != ValidateDatabaseStatus.Valid)
                    {
                        result.DatabaseType = ValidateDatabaseType.PreviewCache;
                        result.DatabaseName = ValidateDatabaseInfo.GetDatabaseNameFromConnectionString(previewDbConnectionString);
                        return result;
                    }
                }

                string userProfilesDbConnectionString = GetUserProfilesDbConnectionString(configurationDbConnnectionString);
                // A null connection string is reported as CantAccessDb for UserProfiles without a
                // connection string.
                if (userProfilesDbConnectionString == null)
                {
                    return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb, ValidateDatabaseType.UserProfiles);
                }
                // Unlike the earlier checks, this result is returned whatever its status, so a
                // Valid result also carries DatabaseType UserProfiles.
                result = CheckDatabaseSettingsCore(userProfilesDbConnectionString);
                result.DatabaseType = ValidateDatabaseType.UserProfiles;
                result.DatabaseName = ValidateDatabaseInfo.GetDatabaseNameFromConnectionString(userProfilesDbConnectionString);
                return result;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Example: server "SQL01" and database "Config" give a string with integrated security,
        /// packet size 4096, the application name above and TrustServerCertificate set, so the
        /// server certificate is not validated.
        /// </summary>
        public static string BuildConnectionString(string serverName, string databaseName)
        {
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder
            {
                PacketSize = ConnectionStringPacketSize,
                IntegratedSecurity = true,
                DataSource = serverName,
                InitialCatalog = databaseName,
                ApplicationName = ConnectionStringApplicationName,
                TrustServerCertificate = true,
            };

            return sqlConnectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Function to obtain Preview db connection strings from the content source preview mappings.
        /// </summary>
        private static IEnumerable<string> GetPreviewCacheDbConnectionStrings(IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository, string configurationDbConnnectionString)
        {
            try
            {
                // Select is deferred, so each connection string is read only when the caller's
                // foreach reaches that mapping.
                return contentSourcePreviewMappingsRepository.GetContentSourcePreviewMappings().Select(previewDB => previewDB.ConnectionString);
            }
            catch (PreviewDatabaseNotAvailableException)
            {
                throw;  // re-throw to keep the StackTrace intact
            }
        }

        /// <summary>
        /// Reads the stored value from configuration storage and decrypts it with
        /// MultiServerEncryptor; the caller treats a null return as an inaccessible database.
        /// </summary>
        private static string GetUserProfilesDbConnectionString(string configurationDbConnectionString)
        {
            try
            {
                IConfigurationStorage configurationStorageFactory = ConfigurationStorageFactory.GetInstance(configurationDbConnectionString);
                string encryptedConnectionString = configurationStorageFactory.GetConfigurationParameterValue(UserProfilesDatabaseConnectionStringParameter);

                return SmartPreview.Common.Security.MultiServerEncryptor.Decrypt(encryptedConnectionString);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
        #endregion // ValidateDatabaseSettings

        #region New error messages

        /// <summary>
        /// Maps a bare status to the generic messages; Valid and any other unlisted value fall
        /// through to the "see log file" message.
        /// </summary>
        public static string GetErrorMessageFor(ValidateDatabaseStatus status, string applicationPoolName)
        {
            switch (status)
            {
                case ValidateDatabaseStatus.CantAccessDb:
                    return CouldNotAccessDbErrorMessage;
                case ValidateDatabaseStatus.UserIsNotDbOwner:
                    return string.Format(AccountIsNotDbOwnerErrorMessage, applicationPoolName);
                case ValidateDatabaseStatus.Undefined:
                    return UndefinedDbErrorMessage;

            }
            return UnsupportedDbStatusErrorMessage;
        }

        /// <summary>
        /// Returns error detailed message for ValidateDatabaseInfo
        /// </summary>
        public static string GetErrorMessageFor(ValidateDatabaseInfo info)
        {
            switch (info.Status)
            {
                case ValidateDatabaseStatus.CantAccessDb:
                    return string.Format(CouldNotAccessDbErrorMessageAdv, info.GetDatabaseTypeString(), info.Server,
                        info.ConnectionString, info.UserAccount, info.DatabaseName);
                case ValidateDatabaseStatus.UserIsNotDbOwner:
                    return string.Format(AccountIsNotDbOwnerErrorMessageAdv, info.UserAccount,
                        info.GetDatabaseTypeString(), info.Server, info.ConnectionString, info.DatabaseName);
            }

            return GetErrorMessageFor(info.Status, info.UserAccount);
        }

        /// <summary>
        /// Opens the target database itself and runs the db_owner query; the result becomes Valid,
        /// UserIsNotDbOwner or CantAccessDb.
        /// </summary>
        private static ValidateDatabaseInfo CheckDatabaseSettingsCore(string connectionString)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand(CheckConnectionQuery, con))
                    {
                        command.CommandTimeout = 1;
                        con.Open();
                        command.CommandType = CommandType.Text;

                        if (command.ExecuteScalar().ToString() == CheckConnectionQueryResultNotDbOwner)
                        {
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.UserIsNotDbOwner, connectionString);
                        }
                        else
                        {
                            return new ValidateDatabaseInfo(ValidateDatabaseStatus.Valid);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // If error is "login failed" it means that specified user is not DbOwner at all
                if (ex.Message.IndexOf(DatabaseLoginFailedMessage, 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    return new ValidateDatabaseInfo(ValidateDatabaseStatus.UserIsNotDbOwner, connectionString);
                }
                else
                {
                    return new ValidateDatabaseInfo(ValidateDatabaseStatus.CantAccessDb, connectionString);
                }
            }
        }

        private static string GetSqlExceptionInfo(SqlException ex, string connectionString)
        {
            var sb = new StringBuilder(" [ ");
            sb.Append("Server: ");
            sb.Append(string.IsNullOrEmpty(ex.Server) ? ValidateDatabaseInfo.GetServerNameFromConnectionString(connectionString) : ex.Server);
            sb.Append("; ");
            sb.Append("Connection string: ");
            sb.Append(connectionString);
            sb.Append(" ] ");
            return sb.ToString();
        }

        /// <summary>
        /// Lock object shared by all callers of CheckDatabaseSettings in the process.
        /// </summary>
        private static readonly object m_SyncRoot = new object();

        #endregion
    }

    /// <summary>
    /// Byte-backed with values 0 to 2; it tells which database a failed CheckDatabaseSettings
    /// result refers to.
    /// </summary>
    public enum ValidateDatabaseType : byte { Configuration = 0, PreviewCache, UserProfiles }

    /// <summary>
    /// Undefined is 0, the default value; Valid is the only status the checks treat as success.
    /// </summary>
    public enum ValidateDatabaseStatus
    {
        Undefined = 0,
        CantAccessDb,
        UserIsNotDbOwner,
        Valid,
    };
}
