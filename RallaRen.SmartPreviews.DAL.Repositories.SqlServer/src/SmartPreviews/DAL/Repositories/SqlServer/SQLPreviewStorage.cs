/*
 * Reads and writes document preview data in SQL Server through stored procedures: containers,
 * pages, resources and page thumbnails. Four command templates are built once in the static
 * constructor and cloned for each call, so every call gets its own parameters and connection while
 * the shared templates stay untouched. Each operation opens its own connection through Connect,
 * which re-emits the connection string and wraps any failure in UnableToConnectPreviewDBException
 * with the password masked. Container inserts and deletes run inside a transaction handed to
 * DocumentContainerManager. Most operations log their elapsed time through the logger created for
 * this type.
 */
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer.Exceptions;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    internal class SQLPreviewStorage : IPreviewStorage
    {
        /// <summary>
        /// These templates are shared by every instance. Methods clone them rather than adding
        /// parameters or a connection to the shared objects.
        /// </summary>
        private static readonly SqlCommand cmdGetDocumentContainer;
        private static readonly SqlCommand cmdGetDocumentPage;
        private static readonly SqlCommand _cmdGetPageThumbnail;
        private static readonly SqlCommand _cmdSetPageThumbnail;

        private readonly ILongitudeLog _logger;
        private string _connectionString { get; set; }

        static SQLPreviewStorage()
        {
            _cmdGetPageThumbnail = new SqlCommand()
            {
                CommandText = "sp_GetPageThumbnail",
                CommandType = CommandType.StoredProcedure
            };

            _cmdSetPageThumbnail = new SqlCommand()
            {
                CommandText = "sp_SetPageThumbnail",
                CommandType = CommandType.StoredProcedure
            };

            cmdGetDocumentContainer =
                new SqlCommand()
                {
                    CommandText = "GetDocumentContainer",
                    CommandType = CommandType.StoredProcedure
                };

            cmdGetDocumentPage =
                new SqlCommand()
                {
                    CommandText = "GetDocumentPage",
                    CommandType = CommandType.StoredProcedure
                };

        }

        internal SQLPreviewStorage(string connectionString, RallaRen.Longitude.Logging.ILogManager logManager)
        {
            _connectionString = connectionString;
            _logger = logManager.GetLogger(GetType());
        }

        /// <summary>
        /// Expects a connection that is not yet open, because ConnectionString can only be set on a
        /// closed connection.
        /// </summary>
        private static void Connect(SqlConnection connection)
        {
            try
            {
                // The string is round-tripped through SqlConnectionStringBuilder. If parsing
                // fails, the original string is kept and Open reports the error.
                connection.ConnectionString = UpdateConnectionString(connection.ConnectionString);
                connection.Open();
            }
            catch (Exception ex)
            {
                // Failures from both the rewrite and Open land here. The message carries the
                // masked string and the database name taken from the connection.
                throw new UnableToConnectPreviewDBException(HidePassword(connection.ConnectionString) + "\n" + connection.Database, ex);
            }
        }

        /// <summary>
        /// Returns an empty string when the input cannot be parsed, so the exception message never
        /// contains the raw, unparsed string.
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "********";
                }
                return builder.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private SqlConnection OpenConnection()
        {
            return OpenConnection(_connectionString);
        }

        /// <summary>
        /// Returns a connection that is already open. The caller owns it and must dispose it.
        /// </summary>
        private static SqlConnection OpenConnection(string connectionString)
        {
            var conn = new SqlConnection(connectionString);
            Connect(conn);
            return conn;
        }

        private static string UpdateConnectionString(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return builder.ToString();
            }
            catch (Exception)
            {
                return connectionString;
            }
        }

        /// <summary>
        /// Expects up to three result sets from the procedure: the container row (URI and full-text
        /// catalog bytes), the document rows, and optionally metadata rows linked to documents by
        /// DocumentId.
        /// </summary>
        public DocumentContainer GetDocumentContainer(int documentContainerId)
        {
            DocumentContainer documentContainer = null;

            SqlDataReader reader = null;
            SqlCommand cmd = null;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                //Fetch the document container and the documents              
                cmd = cmdGetDocumentContainer.Clone();
                cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = documentContainerId;
                cmd.Connection = new SqlConnection(_connectionString);

                Connect(cmd.Connection);

                reader = cmd.ExecuteReader();

                // If there are several container rows, the last one wins. If there are none, the
                // method returns null.
                while (reader.Read())
                {
                    documentContainer = new DocumentContainer();
                    documentContainer.DocumentContainerId = documentContainerId;
                    documentContainer.DocumentUri = reader.GetString(0);
                    documentContainer.DocumentFullTextCatalog = reader.GetSqlBytes(1).Buffer;
                }

                // Returning here still runs the finally block, so the reader and the connection
                // are closed and the timing is logged.
                if (documentContainer == null)
                {
                    return null;
                }

                // The result of NextResult is ignored. If there is no second set, Read returns
                // false and Documents stays empty.
                reader.NextResult();

                documentContainer.Documents = new List<Document>();

                while (reader.Read())
                {
                    var document = new Document();
                    document.Metadata = new List<DocumentMetadata>();
                    document.DocumentContainerId = documentContainer.DocumentContainerId;
                    document.DocumentId = reader.GetInt32(0);
                    document.LuceneDocumentId = reader.GetInt32(1);
                    document.FileName = reader.GetString(2);
                    document.PageCount = reader.GetInt32(3);
                    document.IsRootDocument = reader.GetBoolean(4);
                    document.DocumentStemmer = reader.GetByte(5);
                    documentContainer.Documents.Add(document);
                }

                // The metadata set is optional. When it is missing, every document keeps an empty
                // Metadata list.
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        var metadata = new DocumentMetadata();
                        metadata.Id = reader.GetInt32(0);
                        metadata.Key = reader.GetString(1);
                        metadata.Value = reader.GetString(2);
                        metadata.DocumentId = reader.GetInt32(3);
                        // Single throws if a metadata row's DocumentId matches no document, or
                        // more than one.
                        documentContainer.Documents.Single(d => d.DocumentId == metadata.DocumentId).Metadata.Add(metadata);
                    }
                }

                return documentContainer;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                // The reader is closed first, because an open reader keeps the connection busy.
                // The connection was created by this method, so this method closes it.
                if (cmd != null && cmd.Connection.State != ConnectionState.Closed)
                {
                    cmd.Connection.Close();
                }

                stopwatch.Stop();
                _logger.Info("MSSQL: GetDocumentContainer", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
            }
        }


        /// <summary>
        /// cachedResources is sent as one comma-joined string; for example, {"3","7"} becomes
        /// "3,7". An empty array sends "", and a null array makes string.Join throw.
        /// </summary>
        public DocumentPage GetDocumentPage(int documentContainerId, int luceneDocumentId, int pageNumber, string[] cachedResources)
        {
            DocumentPage documentPage = null;

            SqlDataReader reader = null;
            SqlCommand cmd = null;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                //Fetch the document page and its resources
                cmd = cmdGetDocumentPage.Clone();

                cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = documentContainerId;
                cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = luceneDocumentId;
                cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = pageNumber;
                cmd.Parameters.Add("@cachedResources", SqlDbType.NVarChar).Value =
                    string.Join(",", cachedResources);

                cmd.Connection = new SqlConnection(_connectionString);
                Connect(cmd.Connection);

                reader = cmd.ExecuteReader();

                // If there are several page rows, the last one wins. If there are none, the method
                // returns null.
                while (reader.Read())
                {
                    documentPage = new DocumentPage();
                    documentPage.PageNumber = pageNumber;
                    documentPage.DocumentId = reader.GetInt32(0);
                    documentPage.PageXml = reader.GetSqlBytes(1).Buffer;
                }

                if (documentPage == null)
                {
                    return null;
                }

                // The second result set lists the page's resource keys.
                reader.NextResult();

                documentPage.Resources = new List<Resource>();

                while (reader.Read())
                {
                    var resource = new Resource { Key = reader.GetInt32(0) };
                    documentPage.Resources.Add(resource);
                }

                // The third result set fills in the details by ResourceKey. A row whose key was
                // not listed in the second set leaves resource null, and the assignment after it
                // throws. Keys without a detail row keep only their Key.
                reader.NextResult();
                while (reader.Read())
                {
                    var resourceKey = (int)reader["ResourceKey"];
                    var resource = documentPage.Resources.Find(r => r.Key == resourceKey);
                    // Enum.Parse is case-sensitive and throws on names that ResourceType does not
                    // define.
                    resource.Type = (ResourceType)Enum.Parse(typeof(ResourceType), (string)reader["ResourceType"]);
                    resource.Data = (byte[])reader["ResourceData"];
                    resource.DocumentId = (int)reader["DocumentId"];
                }
                return documentPage;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (cmd != null && cmd.Connection.State != ConnectionState.Closed)
                {
                    cmd.Connection.Close();
                }

                stopwatch.Stop();
                _logger.Info("MSSQL: GetDocumentPage", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Only this method checks for an empty connection string before connecting, and it raises
        /// PreviewDatabaseNotAvailableException in that case.
        /// </summary>
        public int InsertDocument(DocumentContainer documentContainer)
        {
            var stopwatch = Stopwatch.StartNew();         
            SqlConnection connection = null;
            SqlTransaction transaction = null;
            int docContId;

            try
            {
                if (string.IsNullOrEmpty(_connectionString))
                {
                    // This is thrown inside the try block, so the catch rethrows it. No
                    // transaction exists yet, so nothing is rolled back.
                    throw new Repositories.Exceptions.PreviewDatabaseNotAvailableException();
                }

                // Create the connection
                connection = new SqlConnection(_connectionString);
                Connect(connection); // open

                // create transaction from connection, and insert the document container.
                transaction = connection.BeginTransaction();
                // DocumentContainerManager gets only the transaction and reaches the connection
                // through it. Commit happens only if this call returns.
                docContId = DocumentContainerManager.InsertDocumentContainer(documentContainer, transaction);

                // Everything ok? commit
                transaction.Commit();
            }
            catch
            {
                // Rollback runs only if BeginTransaction succeeded. If Rollback itself throws,
                // that exception replaces the original one.
                if (transaction != null)
                {
                    transaction.Rollback();
                }

                throw;
            }
            finally
            {
                if (connection != null && connection.State != ConnectionState.Closed)
                {
                    // close connection, since we own the connection
                    connection.Close();
                }
            }

            // Timing and logging sit after the try/finally block, so they happen only when the
            // insert succeeds.
            stopwatch.Stop();
            _logger.Debug("InsertDocument", $"Preview data for document '{documentContainer.DocumentUri}' was inserted in {stopwatch.ElapsedMilliseconds} ms.");
            _logger.Info("MSSQL: InsertDocument", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
            return docContId;

        }

        /// <summary>
        /// Unlike InsertDocument, this does not check for an empty connection string, so that case
        /// fails inside Connect. Its timing is logged in the finally block, even on failure.
        /// </summary>
        public void DeleteDocument(int documentContainerId)
        {
            SqlConnection connection = null;
            SqlTransaction transaction = null;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                connection = new SqlConnection(_connectionString);
                Connect(connection); // open

                // create transaction from connection, and delete the document container
                transaction = connection.BeginTransaction();
                DocumentContainerManager.DeleteDocumentContainer(documentContainerId, transaction);

                // Everything ok? commit
                transaction.Commit();
            }
            catch
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                throw;
            }
            finally
            {
                // close connection, since we own the connection
                if (connection != null && connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }

                stopwatch.Stop();
                _logger.Info("MSSQL: DeleteDocument", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Returns null when the procedure returns no row. Only the first column of the first row
        /// is read.
        /// </summary>
        public byte[] GetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber)
        {
            byte[] ret = null;
            var stopwatch = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_connectionString))
            {
                using (var cmd = _cmdGetPageThumbnail.Clone())
                {
                    cmd.Connection = connection;
                    Connect(connection);

                    cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = documentContainerId;
                    cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = luceneDocumentId;
                    cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = pageNumber;

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            ret = reader.GetSqlBytes(0).Buffer;
                        }
                    }
                }
            }

            stopwatch.Stop();
            _logger.Info("MSSQL: GetPageThumbnail", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
            return ret;
        }

        /// <summary>
        /// The thumbnail is sent as VarBinary without a set size.
        /// </summary>
        public void SetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            var stopwatch = Stopwatch.StartNew();
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var cmd = _cmdSetPageThumbnail.Clone())
                {
                    cmd.Connection = connection;
                    Connect(connection);

                    cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = documentContainerId;
                    cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = luceneDocumentId;
                    cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = pageNumber;
                    cmd.Parameters.Add("@thumbnail", SqlDbType.VarBinary).Value = thumbnail;
                    cmd.ExecuteNonQuery();
                }
            }
            stopwatch.Stop();
            _logger.Info("MSSQL: SetPageThumbnail", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// The XML is passed unchanged as an Xml-typed parameter. Its layout is defined by
        /// sp_DeletePreviews.
        /// </summary>
        public void DeletePreviewsFromCache(string xml)
        {
            var stopwatch = Stopwatch.StartNew();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "sp_DeletePreviews";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@xmlIds", SqlDbType.Xml).Value = xml;
                    cmd.ExecuteNonQuery();
                }
            }
            stopwatch.Stop();
            _logger.Info("MSSQL: DeletePreviewsFromCache", $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// sp_spaceused called without arguments returns the database totals first. Only that first
        /// result set is read, and the last row wins. The size text is returned as the server
        /// formats it, with its unit. The result is empty if there is no row. This method does not
        /// log its time.
        /// </summary>
        public string GetDatabaseSize()
        {
            string databaseSize = string.Empty;

            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "sp_spaceused";
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            databaseSize = reader["database_size"].ToString();
                        }
                    }
                }
            }
            return databaseSize;
        }

        /// <summary>
        /// Unboxing the scalar throws if the procedure returns no row, NULL or a non-int value.
        /// This method does not log its time.
        /// </summary>
        public int GetPreviewsNumber()
        {
            int nr;

            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "sp_GetPreviewsNumber";
                    cmd.CommandType = CommandType.StoredProcedure;

                    nr = (int)cmd.ExecuteScalar();
                }
            }
            return nr;
        }
    }
}
