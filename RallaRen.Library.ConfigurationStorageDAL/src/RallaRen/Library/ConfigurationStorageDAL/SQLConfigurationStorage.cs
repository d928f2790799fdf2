/*
 * Reads and writes configuration database data through stored procedures: single configuration
 * values, the search service type, content source mappings with decrypted connection strings,
 * alternate URL mappings as a DataSet, stored export files and the OCR extension list. Most
 * procedure calls start from command templates built once in the static constructor. Each call
 * clones a template, adds its own parameters and binds a fresh connection, so the shared templates
 * gain no parameters or connections. Connections usually come from OpenConnection, which turns
 * open failures into UnableToConnectConfigurationDBException. The connection string is normalised
 * once, at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RallaRen.Library.DAL.Interface;
using Microsoft.Data.SqlClient;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.ConfigurationStorageDAL.Exception;
using SmartPreview.Common.Security;

namespace RallaRen.Library.ConfigurationStorageDAL
{
	public class SQLConfigurationStorage : IConfigurationStorage
	{
		/// <summary>
		/// Shared templates that carry only a procedure name and command type. The methods here
		/// only ever clone them and never execute them directly, so concurrent callers each get
		/// their own parameter list and connection.
		/// </summary>
		private static readonly SqlCommand cmdGetContentSourcePreviewMapping;
		private static readonly SqlCommand cmdGetContentSourcePreviewMappingByDocumentUri;

		private static readonly SqlCommand cmdGetDocumentsPropertiesByLongitudeID;
		private static readonly SqlCommand cmdGetDocumentsBySessionID;

		private static readonly SqlCommand cmdGetAllAlternateMapping;
		private static readonly SqlCommand cmdUpdateAlternateMapping;
		private static readonly SqlCommand cmdInsertAlternateMapping;
		private static readonly SqlCommand cmdDeleteAlternateMapping;

		private static readonly SqlCommand cmdGetFile;
		private static readonly SqlCommand cmdDeleteFile;

		private static readonly SqlCommand cmdGetAllOCRFileTypes;
		private static readonly SqlCommand cmdAddOCRFileType;
		private static readonly SqlCommand cmdDeleteOCRFileType;

		/// <summary>
		/// Column read from each row in GetOCRSupportingFileTypes.
		/// </summary>
		private const string FileExtensionColumnName = "FileExtension";

		/// <summary>
		/// Runs once, before the class is first used, so every template exists before any instance
		/// method clones it.
		/// </summary>
		static SQLConfigurationStorage()
		{
			cmdGetContentSourcePreviewMapping = new SqlCommand
			{
				CommandText = "GetContentSourcePreviewMappingByID",
				CommandType = CommandType.StoredProcedure
			};

			cmdGetContentSourcePreviewMappingByDocumentUri = new SqlCommand
			{
				CommandText = "GetContentSourcePreviewMappingByDocumentUri",
				CommandType = CommandType.StoredProcedure
			};

			cmdGetDocumentsPropertiesByLongitudeID = new SqlCommand
			{
				CommandText = "GetDocumentsPropertiesByLongitudeID",
				CommandType = CommandType.StoredProcedure
			};

			cmdGetDocumentsBySessionID = new SqlCommand
			{
				CommandText = "GetDocumentsBySessionID",
				CommandType = CommandType.StoredProcedure
			};

			cmdGetAllAlternateMapping = new SqlCommand
			{
				CommandText = "GetAllAlternateMapping",
				CommandType = CommandType.StoredProcedure
			};

			cmdUpdateAlternateMapping = new SqlCommand
			{
				CommandText = "UpdateAlternateMapping",
				CommandType = CommandType.StoredProcedure
			};

			cmdInsertAlternateMapping = new SqlCommand
			{
				CommandText = "InsertAlternateMapping",
				CommandType = CommandType.StoredProcedure
			};

			cmdDeleteAlternateMapping = new SqlCommand
			{
				CommandText = "DeleteAlternateMapping",
				CommandType = CommandType.StoredProcedure
			};

			cmdGetFile = new SqlCommand
			{
				CommandText = "sp_GetFile",
				CommandType = CommandType.StoredProcedure
			};

			cmdDeleteFile = new SqlCommand
			{
				CommandText = "sp_DeleteFile",
				CommandType = CommandType.StoredProcedure
			};

		    cmdGetAllOCRFileTypes = new SqlCommand
		    {
		        CommandText = "sp_GetAllOCRSupportedTypes",
		        CommandType = CommandType.StoredProcedure
		    };

            cmdAddOCRFileType = new SqlCommand
            {
                CommandText = "sp_InsertOCRSupportedType",
                CommandType = CommandType.StoredProcedure
            };

		    cmdDeleteOCRFileType = new SqlCommand
		    {
		        CommandText = "sp_DeleteOCRSupportedType",
		        CommandType = CommandType.StoredProcedure
		    };
		}

		/// <summary>
		/// Because this constructor is internal, code outside the assembly goes through
		/// ConfigurationStorageFactory. The string is normalised here once, and every later
		/// connection reads the stored result.
		/// </summary>
		internal SQLConfigurationStorage(string connectionString)
		{
		    ConnectionString = UpdateConnectionString(connectionString);
        }

        /// <summary>
        /// Reads one value through an output parameter and returns null when the procedure leaves
        /// that parameter as database null. This method opens its connection directly instead of
        /// through Connect, so a failed open surfaces as the provider's own exception rather than
        /// UnableToConnectConfigurationDBException.
        /// </summary>
        public string GetConfigurationParameterValue(string parameterName)
        {
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = new SqlCommand("sp_GetLongitudeConfigurationValue", cnn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@ParameterName", SqlDbType.NVarChar, 100).Value = parameterName;
                // Size 1000 sets the room the output value has to come back in.
                cmd.Parameters.Add("@ParameterValue", SqlDbType.NVarChar, 1000).Direction = ParameterDirection.Output;

                cnn.Open();

                cmd.ExecuteNonQuery();

                if (cmd.Parameters["@ParameterValue"].Value != DBNull.Value)
                    return (string) cmd.Parameters["@ParameterValue"].Value;
                else
                    return null;
            }
        }

        /// <summary>
        /// Starts from BASearch and keeps it unless the procedure yields a non-null scalar. The
        /// direct cast is an unboxing conversion, so it only succeeds when the column's CLR type
        /// matches the enum's underlying type; otherwise it throws InvalidCastException.
        /// </summary>
        public SearchServiceType GetSearchServiceType()
        {
            SearchServiceType searchType = SearchServiceType.BASearch;
            using (SqlConnection cnn = OpenConnection())
            {
                using (SqlCommand cmd = new SqlCommand("sp_GetSearchServiceConfiguration", cnn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    object res = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row comes back and DBNull when the first
                    // column is null; both cases keep the default.
                    if (res != null && !Convert.IsDBNull(res))
                    {
                        searchType = (SearchServiceType) res;
                    }
                }
            }
            return searchType;
        }

        #region Persistence

        /// <summary>
        /// The setter is public. A value assigned here bypasses the normalisation done in the
        /// constructor, and every later call uses it.
        /// </summary>
        public string ConnectionString { get; set; }

        #endregion Persistence

        #region Access Methods

        /// <summary>
        /// Any failure while opening becomes UnableToConnectConfigurationDBException. Its message
        /// uses connection.Database, which before opening is the database named in the connection
        /// string, so callers only need to catch one type.
        /// </summary>
        private static void Connect(SqlConnection connection)
        {
            try
            {
                connection.Open();
            }
            catch (System.Exception ex)
            {
                throw new UnableToConnectConfigurationDBException(connection.Database, ex);
            }
        }

        /// <summary>
        /// Returns a connection that is already open. The caller owns it and must dispose it, which
        /// every caller in this class does with using.
        /// </summary>
        private SqlConnection OpenConnection()
        {
            return OpenConnection(ConnectionString);
        }

        private static SqlConnection OpenConnection(string connectionString)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            Connect(connection);

            return connection;
        }

        // Normalises the keywords through SqlConnectionStringBuilder; text that does not parse is kept as it is.
        private static string UpdateConnectionString(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder(connectionString);
                return cs.ToString();
            }
            catch (System.Exception)
            {
                // A string the builder rejects is returned unchanged, so the error appears later,
                // when a connection is opened, rather than here.
                return connectionString;
            }
        }

        #endregion Access Methods

        /// <summary>
        /// Only the first row is read, and null is returned when there is none. The stored
        /// connection string passes through MultiServerEncryptor.Decrypt, which returns its input
        /// unchanged when no key is configured or the text is not encrypted, and is then
        /// normalised. The name and connection string columns must be non-null, because the direct
        /// casts throw on DBNull.
        /// </summary>
        public ContentSourcePreviewMapping GetContentSourcePreviewMappingByID(int contentSourceId)
        {
            // Clone copies the template's text and type into a command owned by this call, so the
            // parameter added next never reaches the shared static command.
            using (SqlCommand cmd = cmdGetContentSourcePreviewMapping.Clone())
            {
                cmd.Parameters.Add(new SqlParameter("@contentSourceId", contentSourceId));

                using (SqlConnection cnn = OpenConnection())
                {
                    cmd.Connection = cnn;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new ContentSourcePreviewMapping
                            {
                                ContentSourceId = (int)reader["ContentSourceId"],
                                ConttenSourceName = (string)reader["ContentSourceName"],
                                ConnectionString = UpdateConnectionString(MultiServerEncryptor.Decrypt((string)reader["ConnectionString"]))
                            };
                        }

                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Same row mapping and null-on-no-row rule as GetContentSourcePreviewMappingByID, but
        /// looked up by document URI.
        /// </summary>
        public ContentSourcePreviewMapping GetContentSourcePreviewMappingByDocumentUri(string documentUri)
        {
            using (SqlCommand cmd = cmdGetContentSourcePreviewMappingByDocumentUri.Clone())
            {
                cmd.Parameters.Add(new SqlParameter("@DocumentUri", documentUri));

                // Disposing the connection assigned to cmd.Connection closes it after the reader
                // has finished.
                using (cmd.Connection = OpenConnection())
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new ContentSourcePreviewMapping
                            {
                                ContentSourceId = (int) reader["ContentSourceId"],
                                ConttenSourceName = (string) reader["ContentSourceName"],
                                ConnectionString = UpdateConnectionString(MultiServerEncryptor.Decrypt((string) reader["ConnectionString"]))
                            };
                        }

                        return null;
                    }
                }
            }
        }
        
        public string GetDocumentsPropertiesByLongitudeID(string longitudeID)
        {
            SqlCommand cmd = null;
            try
            {
                cmd = cmdGetDocumentsPropertiesByLongitudeID.Clone();
                cmd.Connection = new SqlConnection(ConnectionString);
                Connect(cmd.Connection);

                cmd.Parameters.Add("@LongitudeID", SqlDbType.NVarChar, 1000).Value = longitudeID;
                cmd.Parameters.Add("@OutPutValue", SqlDbType.NVarChar, 4000).Direction = ParameterDirection.Output;

                cmd.ExecuteScalar();
            }
            finally
            {
                // The state check skips Close when Connect failed and the connection never opened.
                if (cmd != null && cmd.Connection.State != ConnectionState.Closed)
                    cmd.Connection.Close();
            }
            // Output parameter values stay on the command after its connection closes, so reading
            // the value after the finally block still works.
            return Convert.ToString(cmd.Parameters["@OutPutValue"].Value);
        }

        /// <summary>
        /// Writes pending changes in the DataSet's first table back through SqlDataAdapter. Added
        /// rows go to the insert procedure, Modified rows to the update procedure and Deleted rows
        /// to the delete procedure, and unchanged rows are skipped. Each parameter reads the named
        /// column of its row, so the table needs ID, SearchUrl, IndexUrl and Ordering columns, as
        /// in the table GetAllAlternateMapping returns. The connection is left closed because the
        /// adapter opens and closes it itself.
        /// </summary>
        public void UpdateAlternateMapping(DataSet dataSet)
        {
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                SqlDataAdapter da = new SqlDataAdapter();

                SqlCommand updateCommand = cmdUpdateAlternateMapping.Clone();
                updateCommand.Parameters.Add("@ID", SqlDbType.Int, 4, "ID");
                updateCommand.Parameters.Add("@SearchUrl", SqlDbType.NVarChar, 300, "SearchUrl");
                updateCommand.Parameters.Add("@IndexUrl", SqlDbType.NVarChar, 300, "IndexUrl");
                updateCommand.Parameters.Add("@Ordering", SqlDbType.Int, 4, "Ordering");

                da.UpdateCommand = updateCommand;
                da.UpdateCommand.Connection = cnn;

                // The insert sends no @ID, so the ID value of an added row is not passed to the
                // procedure.
                SqlCommand insertCommand = cmdInsertAlternateMapping.Clone();
                insertCommand.Parameters.Add("@SearchUrl", SqlDbType.NVarChar, 300, "SearchUrl");
                insertCommand.Parameters.Add("@IndexUrl", SqlDbType.NVarChar, 300, "IndexUrl");
                insertCommand.Parameters.Add("@Ordering", SqlDbType.Int, 4, "Ordering");

                da.InsertCommand = insertCommand;
                da.InsertCommand.Connection = cnn;

                SqlCommand deleteCommand = cmdDeleteAlternateMapping.Clone();
                deleteCommand.Parameters.Add("@ID", SqlDbType.Int, 4, "ID");

                da.DeleteCommand = deleteCommand;
                da.DeleteCommand.Connection = cnn;

                // Only Tables[0] is written, and any other tables are ignored. By default the
                // adapter accepts each row's changes once its command succeeds.
                da.Update(dataSet.Tables[0]);
            }
        }
        
        /// <summary>
        /// Fills a new DataSet using AddWithKey, so the table takes its primary key and column
        /// constraints from the result metadata. This lets callers use Rows.Find by key and makes
        /// the table reject duplicate keys. The connection is opened before Fill, so Fill leaves it
        /// open and the finally block closes it.
        /// </summary>
        public DataSet GetAllAlternateMapping()
        {
            SqlCommand cmd = null;
            DataSet dataSet;
            try
            {
                cmd = cmdGetAllAlternateMapping.Clone();
                cmd.Connection = new SqlConnection(ConnectionString);
                Connect(cmd.Connection);

                SqlDataAdapter da = new SqlDataAdapter();
                da.SelectCommand = cmd;
                dataSet = new DataSet();
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                da.Fill(dataSet);
            }
            finally
            {
                if (cmd != null && cmd.Connection.State != ConnectionState.Closed)
                    cmd.Connection.Close();
            }
            return dataSet;
        }

        /// <summary>
        /// Each file method below keys on the same Guid. This one and the two that follow build
        /// their command directly rather than cloning a template.
        /// </summary>
        public void AddFileProcessingRecord(Guid fileId)
        {
            using (SqlCommand cmd = new SqlCommand("sp_AddFileProcessingRecord"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier).Value = fileId;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void SaveFile(Guid fileId, byte[] data)
        {
            using (SqlCommand cmd = new SqlCommand("sp_SaveFile"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier).Value = fileId;
                // No size is given, so the provider takes the length from the byte array.
                cmd.Parameters.Add("@data", SqlDbType.VarBinary).Value = data;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void ReportFileProcessingError(Guid fileId, string errorMessage)
        {
            using (SqlCommand cmd = new SqlCommand("sp_ReportFileProcessingError"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier).Value = fileId;
                // No size is given, so the length comes from the message string.
                cmd.Parameters.Add("@errorMessage", SqlDbType.NVarChar).Value = errorMessage;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns null when no row comes back. Data and ErrorMessage become null when they hold
        /// DBNull. Status is cast directly, so it must be non-null and its CLR type must match
        /// ExportStatus's underlying type.
        /// </summary>
        public ExportResult GetFile(Guid fileId)
        {
            ExportResult result = null;

            using (SqlCommand cmd = cmdGetFile.Clone())
            {
                cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier).Value = fileId;

                using (cmd.Connection = OpenConnection())
                {
                    var reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {
                        result = new ExportResult(
                            (ExportStatus)reader["Status"],
                            (reader["Data"] is DBNull) ? null : (byte[])reader["Data"],
                            (reader["ErrorMessage"] is DBNull) ? null : (string)reader["ErrorMessage"]);
                    }
                }
            }

            return result;
        }

        public void DeleteFile(Guid fileId)
        {
            using (SqlCommand cmd = cmdDeleteFile.Clone())
            {
                cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier).Value = fileId;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clamps a value into the SqlDateTime range and returns in-range values unchanged. For
        /// example, DateTime.MinValue falls below SqlDateTime.MinValue and is raised to it.
        /// </summary>
        private DateTime ValidateModifiedTimeParameter(DateTime modifiedTime)
        {
            // if the passed modified date time is too low...
            if (modifiedTime < (DateTime) System.Data.SqlTypes.SqlDateTime.MinValue)
            {
                // ...use the lowest value that is allowed by SQL server.
                modifiedTime = (DateTime) System.Data.SqlTypes.SqlDateTime.MinValue;
            }

            // if the passed modified date time is too high...
            if (modifiedTime > (DateTime) System.Data.SqlTypes.SqlDateTime.MaxValue)
            {
                // ...use the highest value that is allowed by SQL server.
                modifiedTime = (DateTime) System.Data.SqlTypes.SqlDateTime.MaxValue;
            }

            return modifiedTime;
        }

        /// <summary>
        /// Returns an empty list, not null, when no rows come back, and keeps any duplicates the
        /// procedure returns. Every FileExtension value must be non-null, because the cast throws
        /// on DBNull.
        /// </summary>
        public List<string> GetOCRSupportingFileTypes()
        {
            List<string> Types = new List<string>();

            using (SqlCommand cmd = cmdGetAllOCRFileTypes.Clone())
            {
                using (cmd.Connection = OpenConnection())
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Types.Add((string)reader[FileExtensionColumnName]);
                        }
                    }
                }
            }
            return Types;
        }

        /// <summary>
        /// Sent as VarChar of size 30, the same type and size DeleteOCRFileType uses, so both
        /// procedures receive the extension in the same form.
        /// </summary>
        public void AddOCRFileType(string extension)
        {
            using (SqlCommand cmd = cmdAddOCRFileType.Clone())
            {
                cmd.Parameters.Add("@FileExtension", SqlDbType.VarChar, 30).Value = extension;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void DeleteOCRFileType(string extension)
        {
            using (SqlCommand cmd = cmdDeleteOCRFileType.Clone())
            {
                cmd.Parameters.Add("@FileExtension", SqlDbType.VarChar, 30).Value = extension;

                using (cmd.Connection = OpenConnection())
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
