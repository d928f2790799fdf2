/*
 * Records which documents have been processed and decides whether a document needs processing
 * again, with each method calling a stored procedure by name on a connection from BaseRepository.
 * Modified times sent to the server are clamped into the SqlDateTime range, and
 * InsertProcessedDocument sends DateTime.MinValue as NULL. Rows are mapped either by column name
 * in GenerateItem, which marks times as UTC, or by column position in GetProcessedDocument.
 * InsertProcessedDocument returns the old content source and preview ids that its procedure
 * reports through output parameters.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;

    using System.Data.SqlTypes;
    using System.Text;
    using RallaRen.Library.DAL.Configuration;
    using RallaRen.Library.DAL.Repositories;
    using RallaRen.Library.Entities;
    using RallaRen.Library.Entities.Enums;
    using RallaRen.Longitude.Logging;
    
    using Microsoft.Data.SqlClient;

    /// <summary>
    /// Class that actually encapsulates the work performed against the DAL for the <see cref="ProcessedDocument"/> entity.
    /// </summary>
    public class ProcessedDocumentsRepository : BaseRepository<ProcessedDocument>, IProcessedDocumentsRepository
    {
        /// <summary>
        /// The scalar result of this procedure is parsed into a DocumentResult by
        /// CheckIfDocumentShouldBeProcessed.
        /// </summary>
        private const string CheckIfDocumentShouldBeProcessedCmd = "CheckIfDocumentNeedToBeProcessed";

        private const string DocumentUrlParameterName = "@DocumentURL";

        /// <summary>
        /// Every method that uses this name sends it as a 16-byte Binary parameter: the check, the
        /// insert and MarkPreviewAsDeleted.
        /// </summary>
        private const string HashParameterName = "@hash";

        private const string LastModifiedTimeParameterName = "@lastModifiedTime";

        private const string ContentSourceNameParameterName = "@ContentSourceName";

        private const string GetProcessedDocumentCmd= "GetProcessedDocument";

        /// <summary>
        /// Shared by GetProcessedDocument and InsertProcessedDocument as the document URI parameter
        /// name.
        /// </summary>
        private const string DocumentUriParameterName = "@documentUri";

        /// <summary>
        /// Created for the runtime type in the constructor; only InsertProcessedDocument writes to
        /// it, to log timing.
        /// </summary>
        private readonly ILongitudeLog _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessedDocumentsRepository"/> class.
        /// </summary>
        /// <param name="connectionStringProvider">
        /// The connection string provider.
        /// </param>
        public ProcessedDocumentsRepository(ISqlConnectionStringProvider connectionStringProvider,ILogManager logManager)
            : base(connectionStringProvider)
        {
            _logger = logManager.GetLogger(GetType());
        }

        /// <summary>
        /// Reading this property always throws InvalidOperationException; the methods in this class
        /// name their procedures directly and never read it.
        /// </summary>
        protected override string GetAllItemsCommandName => throw new InvalidOperationException("ProcessedDocumentsRepository does not implement GetAllItemsCommandName.");

        /// <summary>
        /// Maps a row by column name for GetProcessedDocumentsById. ContentSourceId, Hash,
        /// LastModifiedTime, PreviewId and ProcessedDocumentId keep their defaults when the column
        /// is NULL, while DocumentUri is cast without a null check.
        /// </summary>
        protected override ProcessedDocument GenerateItem(SqlDataReader reader)
        {
            ProcessedDocument document = new ProcessedDocument();

            if (!Convert.IsDBNull(reader["ContentSourceId"]))
            {
                document.ContentSourceId = (int)reader["ContentSourceId"];
            }

            if (!Convert.IsDBNull(reader["DocumentStatus"]))
            {
                document.DocumentStatus = (short)reader["DocumentStatus"];
            }
            else
            {
                // This situation may happen for records in processed documents that were imported prior to DocumentSyncStatus existance and 
                // had not been updated.
                document.DocumentStatus = 2;
            }

            document.DocumentUri = (string)reader["DocumentUri"];

            if (!Convert.IsDBNull(reader["Hash"]))
            {
                document.Hash = (byte[])reader["Hash"];
            }

            if (!Convert.IsDBNull(reader["LastModifiedTime"]))
            {
                var dtm = (DateTime)reader["LastModifiedTime"];
                // SpecifyKind only relabels the value: a stored 10:00 stays 10:00 but is now
                // marked Utc, with no time zone conversion.
                document.LastModifiedTime = DateTime.SpecifyKind(dtm, DateTimeKind.Utc);
            }

            if (!Convert.IsDBNull(reader["PreviewId"]))
            {
                document.PreviewId = (int?)reader["PreviewId"];
            }

            if (!Convert.IsDBNull(reader["ProcessedDocumentId"]))
            {
                document.ProcessedDocumentId = (int)reader["ProcessedDocumentId"];
            }
            return document;
        }

        public DocumentResult CheckIfDocumentShouldBeProcessed(string strDocumentURL, byte[] hash, DateTime modifiedTime, string contentSourceName)
        {
            using (SqlConnection con = OpenConnection())
            {
                string commandName = CheckIfDocumentShouldBeProcessedCmd;
                // The hash goes as fixed 16-byte binary, or as NULL when absent, and the modified
                // time passes through ValidateModifiedTimeParameter first.
                List<SqlParameter> sqlParameter = new List<SqlParameter>()
                {
                    new SqlParameter(DocumentUrlParameterName, SqlDbType.NVarChar ){ Value = strDocumentURL},
                    new SqlParameter(HashParameterName, SqlDbType.Binary, 16) { Value = (hash == null) ? (object)DBNull.Value : hash},
                    new SqlParameter(LastModifiedTimeParameterName, SqlDbType.DateTime) { Value = ValidateModifiedTimeParameter(modifiedTime) },
                    new SqlParameter(ContentSourceNameParameterName, SqlDbType.NVarChar) { Value = contentSourceName}
                };

                using (SqlCommand cmd = CreateProcedure(commandName, con, sqlParameter))
                {
                    // Enum.Parse accepts either a member name or a numeric string, so a scalar of
                    // 1 becomes the DocumentResult member with value 1, and a name that matches no
                    // member throws ArgumentException.
                    object res = cmd.ExecuteScalar();
                    return (DocumentResult) Enum.Parse(typeof(DocumentResult), res.ToString());
                }
            }
        }
        public List<ProcessedDocument> GetProcessedDocumentsById(string xmlIds)
        {
            // Every row returned for the XML list of ids is mapped through GenerateItem in the
            // order the procedure returns them. No rows gives an empty list, never null.
            List<ProcessedDocument> list = new List<ProcessedDocument>();

            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = CreateProcedure("sp_GetProcessedDocuments", con, 
                           new List<SqlParameter>()
                           {
                               new SqlParameter("@xmlIds", SqlDbType.Xml) { Value = xmlIds} 
                           }))
                {
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(GenerateItem(reader));
                    }
                }
            }
            return list;
        }

        public ProcessedDocument GetProcessedDocument(string documentUrl)
        {
            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = CreateProcedure(GetProcessedDocumentCmd, con,
                           new List<SqlParameter>()
                           {
                               new SqlParameter(DocumentUriParameterName, SqlDbType.NVarChar) { Value = documentUrl} 
                           }))
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read, and doc stays null when the procedure
                        // returns nothing. Columns are read by position, so the procedure must
                        // return id, URI, preview id, content source id, hash and last modified
                        // time in that order. DocumentStatus is not read here and keeps its
                        // default.
                        ProcessedDocument doc = null;
                        if (reader.Read())
                        {
                            doc = new ProcessedDocument();

                            int? previewId = null;
                            int? contentSourceId = null;

                            doc.ProcessedDocumentId = reader.GetInt32(0);
                            doc.DocumentUri = reader.GetString(1);

                            if (!reader.IsDBNull(2))
                            {
                                previewId = reader.GetInt32(2);
                            }
                            doc.PreviewId = previewId;

                            if (!reader.IsDBNull(3))
                            {
                                contentSourceId = reader.GetInt32(3);
                            }
                            doc.ContentSourceId = contentSourceId;

                            doc.Hash = reader.GetSqlBytes(4).Buffer;

                            // A NULL time becomes DateTime.MinValue, which InsertProcessedDocument
                            // treats as "no value" and sends back as NULL. Unlike in GenerateItem,
                            // the Kind is left as the reader returns it and is not marked Utc.
                            if (reader[5] == DBNull.Value)
                            {
                                doc.LastModifiedTime = DateTime.MinValue;
                            }
                            else
                            {
                                doc.LastModifiedTime = reader.GetDateTime(5);
                            }
                        }

                        return doc;
                    }
                }
            }
        }

        public PreviewKey InsertProcessedDocument(ProcessedDocument processedDocument)
        {
            // Times the whole call, including opening the connection, for the debug log written
            // after the connection is closed.
            Stopwatch st = Stopwatch.StartNew();

            PreviewKey previewKeyToRemove;

            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = new SqlCommand()
                {
                    CommandText = "InsertProcessedDocument",
                    CommandType = CommandType.StoredProcedure

                })
                {

                    cmd.Connection = con;
                    cmd.Parameters.Add("@contentSourceId", SqlDbType.Int).Value =
                        processedDocument.ContentSourceId.HasValue ? (object)processedDocument.ContentSourceId.Value : DBNull.Value;

                    cmd.Parameters.Add(DocumentUriParameterName, SqlDbType.NVarChar).Value = processedDocument.DocumentUri;
                    cmd.Parameters.Add(HashParameterName, SqlDbType.Binary, 16).Value = processedDocument.Hash;

                    // DateTime.MinValue is the marker for an unknown time and is sent as NULL; any
                    // other value goes through ValidateModifiedTimeParameter.
                    if (processedDocument.LastModifiedTime == DateTime.MinValue)
                    {
                        cmd.Parameters.Add(LastModifiedTimeParameterName, SqlDbType.DateTime).Value = DBNull.Value;
                    }
                    else
                    {
                        cmd.Parameters.Add(LastModifiedTimeParameterName, SqlDbType.DateTime).Value = ValidateModifiedTimeParameter(processedDocument.LastModifiedTime);
                    }

                    cmd.Parameters.Add("@previewId", SqlDbType.Int).Value =
                        processedDocument.PreviewId.HasValue ? (object)processedDocument.PreviewId.Value : DBNull.Value;
                    
                    cmd.Parameters.Add("@documentStatus", SqlDbType.SmallInt).Value = (short)processedDocument.DocumentStatus;
                    
                    // The procedure fills these output parameters. They can be read after
                    // ExecuteScalar returns, since it closes its own reader before returning.
                    cmd.Parameters.Add("@OldContentSourceId", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@OldPreviewId", SqlDbType.Int).Direction = ParameterDirection.Output;

                    cmd.ExecuteScalar();
                    
                    // Both outputs must be non-NULL to build a key, and if either is NULL the
                    // method returns null. Otherwise the old content source id becomes
                    // PreviewDatabaseId and the old preview id becomes DocumentContainerId:
                    // outputs 4 and 17 give a key with PreviewDatabaseId 4 and DocumentContainerId
                    // 17.
                    if (cmd.Parameters["@OldContentSourceId"].Value == DBNull.Value ||
                        cmd.Parameters["@OldPreviewId"].Value == DBNull.Value)
                    {
                        previewKeyToRemove = null;
                    }
                    else
                    {
                        previewKeyToRemove = new PreviewKey()
                        {
                            PreviewDatabaseId = (int) cmd.Parameters["@OldContentSourceId"].Value,
                            DocumentContainerId = (int) cmd.Parameters["@OldPreviewId"].Value
                        };
                    }
                }
            }
            st.Stop();
            _logger.Debug("InsertProcessedDocument", $"Processed document record for document '{processedDocument.DocumentUri}' was inserted in {st.ElapsedMilliseconds} ms.");

            return previewKeyToRemove;
        }

        public void DeleteProcessedDocument(int processedDocumentId)
        {
            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = new SqlCommand()
                {
                    CommandText = "DeleteProcessedDocument",
                    CommandType = CommandType.StoredProcedure

                })
                {
                    cmd.Connection = con;
                    cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = processedDocumentId;
                    // Any scalar the procedure returns is discarded.
                    cmd.ExecuteScalar();
                }
            }
        }

        public int MarkPreviewAsDeleted(string url, byte[] hash)
        {
            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = new SqlCommand("sp_MarkPreviewsAsDeleted", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@url", SqlDbType.NVarChar).Value = url;
                    cmd.Parameters.Add(HashParameterName, SqlDbType.Binary, 16).Value = hash;
                    // Returns what ExecuteNonQuery reports: the number of affected rows, or -1
                    // when the procedure suppresses row counts.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public void CleanUpAfterDeleting(string xml)
        {
            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = new SqlCommand("sp_CleanupAfterDeleting", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The XML is passed unchanged as an Xml parameter under the same @xmlIds name
                    // that GetProcessedDocumentsById uses.
                    cmd.Parameters.Add("@xmlIds", SqlDbType.Xml).Value = xml;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clamps into the range SqlDateTime can hold: values below SqlDateTime.MinValue are
        /// replaced by it, values above SqlDateTime.MaxValue are replaced by it, and values within
        /// the range are returned unchanged.
        /// </summary>
        private DateTime ValidateModifiedTimeParameter(DateTime modifiedTime)
        {
            if (modifiedTime < SqlDateTime.MinValue) modifiedTime = SqlDateTime.MinValue.Value;
            if (modifiedTime > SqlDateTime.MaxValue) modifiedTime = SqlDateTime.MaxValue.Value;

            return modifiedTime;
        }
    }
}
