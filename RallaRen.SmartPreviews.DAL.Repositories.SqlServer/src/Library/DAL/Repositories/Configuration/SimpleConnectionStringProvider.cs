using RallaRen.Library.DAL.Configuration;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories.Configuration
{
    /// <summary>
    /// Connection string provider for a given connection string
    /// </summary>
    public class SimpleConnectionStringProvider : ISqlConnectionStringProvider
    {
        private readonly string m_ConnectionString;
        /// <summary>
        /// Ctro
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        public SimpleConnectionStringProvider(string connectionString)
        {
            // The connection string is normalised once, at construction.
            m_ConnectionString = UpdateConnectionString(connectionString);
        }

        /// <summary>
        /// Returns the connection string
        /// </summary>
        /// <returns>Connection string</returns>
        public string GetConnectionString()
        {
            return m_ConnectionString;
        }

        private static string UpdateConnectionString(string connectionString)
        {
            try
            {
                // Strings the builder cannot parse are kept unchanged instead of failing
                // construction.
                var connBuilder = new SqlConnectionStringBuilder(connectionString);
                return connBuilder.ConnectionString;
            }
            catch
            {
                // Its ok - probably it has default connection string - in such case we can not trust our data and leave it as is
            }

            return connectionString;
        }
    }
}
