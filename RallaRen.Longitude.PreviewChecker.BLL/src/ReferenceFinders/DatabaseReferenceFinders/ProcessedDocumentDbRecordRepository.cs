/*
 * Runs a SQL query supplied by the caller and maps each result row to a ProcessedDocumentDbRecord.
 * SetQueryString must be called before GetAll, because the stored text is what
 * GetAllItemsCommandName gives the base class to execute.
 */
using System;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    internal class ProcessedDocumentDbRecordRepository : PlainSqlBaseRepository<ProcessedDocumentDbRecord>
    {
        public const string DocumentIdColumnName = "ProcessedDocumentId";
        public const string DocumentUriColumnName = "DocumentUri";
        public const string PreviewIdColumnName = "PreviewId";
        public const string ContentSourceIdColumnName = "ContentSourceId";
        public const string LastModifiedColumnName = "LastModifiedTime";

        private string m_QueryString;

        public ProcessedDocumentDbRecordRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        protected override string GetAllItemsCommandName
        {
            get { return m_QueryString; }
        }

        public void SetQueryString(string value)
        {
            m_QueryString = value;
        }

        protected override ProcessedDocumentDbRecord GenerateItem(SqlDataReader reader)
        {
            // The three id columns are read with "as int?", so NULL becomes null. DocumentUri,
            // LastModifiedTime and FailureType are cast directly and must be non-null. FailureType
            // must be stored as a single byte (tinyint) for the unboxing cast to work.
            // FailureMessage may be NULL.
            return new ProcessedDocumentDbRecord(reader[DocumentIdColumnName] as int?,
                (string) reader[DocumentUriColumnName], reader[PreviewIdColumnName] as int?,
                reader[ContentSourceIdColumnName] as int?,
                (DateTime) reader[LastModifiedColumnName], (byte) reader["FailureType"],
                reader["FailureMessage"] as String);
        }
    }
}
