/*
 * Static helpers that parse SQL Server connection strings with SqlConnectionStringBuilder to read
 * the server, database and login. They also build new strings: one for a server and database with
 * integrated security and pooling off, and one that points an existing string at master. The
 * private constructor keeps the class from being instantiated.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Security.Principal;

namespace RallaRen.Longitude.Administration
{
    public class ConnectionStringHelper
    {
        private const string CONNECTION_STRING_TEMPLATE = "Integrated Security=True;Application Name=\"Longitude For SharePoint\";Pooling=False";

        private ConnectionStringHelper()
        {
        }

        public static string GetServerName(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).DataSource;
        }

        public static string GetDatabaseName(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        public static string GetUserName(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);

            // With integrated security the string holds no login, so the name of the Windows
            // identity the process runs as is returned instead.
            if (!builder.IntegratedSecurity)
            {
                return builder.UserID;
            }

            return WindowsIdentity.GetCurrent().Name;
        }

        public static string GetConnectionString(string serverName, string databaseName)
        {
            return new SqlConnectionStringBuilder(CONNECTION_STRING_TEMPLATE)
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                Pooling=false
            }.ConnectionString;
        }

        public static string GetMasterConnectionString(string connectionString)
        {
            try
            {
                return new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = "master",
                    Pooling = false
                }.ConnectionString;
            }
            catch (Exception)
            {
                // A string the builder cannot parse yields an empty string rather than an
                // exception. IsConnectionStringValid tests for that empty value.
                return string.Empty;
            }
        }
    }
}
