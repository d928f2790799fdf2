using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.Administration
{
    /// <summary>
    /// Provides the connection string to the configuration database. This is the class that should be changed 
    /// when moving this library to a new environment.
    /// </summary>
    public class SqlConfigurationConnectionStringProvider : RallaRen.Library.DAL.Configuration.ISqlConnectionStringProvider
    {
        /// <summary>
        /// Normalised once when constructed; later changes to the settings are not picked up.
        /// </summary>
        readonly string m_ConnectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlConfigurationConnectionStringProvider" /> class.
        /// </summary>
        public SqlConfigurationConnectionStringProvider()
        {
            m_ConnectionString = UpdateConnectionString(ServerSettings.Current.Database.ConnectionString);
        }

        /// <summary>
        /// Round-trips the string through the builder to normalise it. An unparsable string is
        /// returned as it is, so the error shows up on first use.
        /// </summary>
        private static string UpdateConnectionString(string connectionString)
        {
            try
            {
                return new SqlConnectionStringBuilder(connectionString).ConnectionString;
            }
            catch
            {
                return connectionString;
            }

        }

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <returns>Returns the connection string.</returns>
        public string GetConnectionString()
        {
            return m_ConnectionString;
        }

    }
}
