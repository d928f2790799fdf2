/*
 * Identifies a preview database by id and supplies its connection string to repositories through
 * ISqlConnectionStringProvider.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    public class PreviewDatabase : BaseEntity, ISqlConnectionStringProvider
    {
        public PreviewDatabase(int id, string connectionString)
        {
            Id = id;
            ConnectionString = UpdateConnectionString(connectionString);
        }

        /// <summary>
        /// Rebuilds the string with TrustServerCertificate set to true, so the connection accepts
        /// the server's certificate without validating its chain. If the builder rejects the
        /// string, the original string is kept unchanged.
        /// </summary>
        private string UpdateConnectionString(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                builder.TrustServerCertificate = true;
                return builder.ConnectionString;
            }
            catch
            {
                return connectionString;
            }
        }

        public int Id { get; private set; }

        public string ConnectionString { get; private set; }

        public string GetConnectionString()
        {
            return ConnectionString;
        }
    }
}
