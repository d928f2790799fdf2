/*
 * Loads the preview containers whose ids appear in ContainerIds by formatting them into an IN list
 * that the base repository runs, mapping each row to a DocumentContainer.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    internal class DocumentContainerRepository : PlainSqlBaseRepository<DocumentContainer>
    {
        private const string DocumentContainerQueryString = "SELECT DocumentContainerId,DocumentUri FROM dbo.DocumentContainer WHERE DocumentContainerId IN ({0})";
        private const string DocumentContainerIdColumnName = "DocumentContainerId";
        private const string DocumentUriColumnName = "DocumentUri";

        /// <summary>
        /// Inserted verbatim into the IN clause, so it must hold a comma-separated id list before
        /// items are fetched; for example, "3,7" gives IN (3,7).
        /// </summary>
        public string ContainerIds { get; set; }

        public DocumentContainerRepository(ISqlConnectionStringProvider connectionStringProvider):base(connectionStringProvider)
        {
        }

        protected override string GetAllItemsCommandName
        {
            get
            {
                return string.Format(DocumentContainerQueryString, ContainerIds);
            }
        }

        protected override DocumentContainer GenerateItem(SqlDataReader reader)
        {
            // The casts need a non-null int id and a non-null string URI; a NULL DocumentUri
            // arrives as DBNull, and the string cast throws.
            return new DocumentContainer((int)reader[DocumentContainerIdColumnName], (string)reader[DocumentUriColumnName]);
        }
    }
}
