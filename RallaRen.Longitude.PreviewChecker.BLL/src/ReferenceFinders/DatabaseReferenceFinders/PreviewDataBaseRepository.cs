/*
 * Reads the content-source-to-preview-database mapping table and builds one PreviewDatabase per
 * row from its id and its decrypted connection string.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using SmartPreview.Common.Security;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    internal class PreviewDataBaseRepository : PlainSqlBaseRepository<PreviewDatabase>
    {
        private const string GetAllPreviewDbQuery = @"SELECT ContentSourceId, ConnectionString FROM dbo.ContentSourcePreviewMapping";
        private const string PreviewDbIdColumnName = "ContentSourceId";
        private const string PreviewDbConnStrColumnName = "ConnectionString";

        public PreviewDataBaseRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        protected override string GetAllItemsCommandName
        {
            get { return GetAllPreviewDbQuery; }
        }

        protected override PreviewDatabase GenerateItem(SqlDataReader reader)
        {
            // Both columns are cast directly, so they must be non-null. The stored connection
            // string is decrypted first and then passed through UpdateConnectionString.
            return new PreviewDatabase((int)reader[PreviewDbIdColumnName], 
                UpdateConnectionString(MultiServerEncryptor.Decrypt((string)reader[PreviewDbConnStrColumnName])));
        }

        /// <summary>
        /// Sets TrustServerCertificate on the connection string. If SqlConnectionStringBuilder
        /// cannot parse the string, the decrypted string is returned unchanged.
        /// </summary>
        private string UpdateConnectionString(string connectionString)
        {
            try
            {
                var connStrBuilder = new SqlConnectionStringBuilder(connectionString) {TrustServerCertificate = true};

                return connStrBuilder.ConnectionString;
            }
            catch
            {
                return connectionString;
            }
        }
    }
}
