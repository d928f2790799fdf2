using System.Data.Common;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.Sharepoint.Configuration;
using Microsoft.Data.SqlClient;

namespace RallaRen.LongitudePreviewServices.Search.DataAccess
{
    /// <summary>
    /// Configured options for the SQL repositories. Uses the SP configuration helper.
    /// </summary>
    public class ConfigurationConnectionStringProvider : ISqlConnectionStringProvider
    {

        private readonly string m_ConnectionString;
        private readonly IConfigurationManager m_ConfigurationManager = new SPConfigurationManager();

        /// <summary>
        /// Loads the required options (connection string) from SPAdmin.
        /// </summary>
        public ConfigurationConnectionStringProvider()
        {
            // Read once per instance; configuration changes need a new provider.
            m_ConnectionString = UpdateConnectionString(m_ConfigurationManager.LongitudeDatabaseConnectionString);
        }



        /// <summary>
        /// Returns the connection string loaded from SPAdmin.
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            return m_ConnectionString;
        }



        /// <summary>
        /// Normalizes the string through SqlConnectionStringBuilder; an unparsable value is
        /// returned as given so construction does not fail here.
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
