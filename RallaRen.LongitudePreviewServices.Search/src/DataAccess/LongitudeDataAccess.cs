/*
 * Reads and writes the Longitude SQL database through stored procedures, and holds the results of
 * database validation checks. LongitudeDataAccess caches a connection string taken from an
 * injected configuration manager and refreshes it when that manager raises ConnectionUpdated. Each
 * query builds a new SqlConnection from the cached value, and shared helpers open it, run the
 * command and close it again. SPLongitudeDataAccess wraps every overridable call in SharePoint
 * elevated privileges. The configuration manager must be injected, or the internal constructor
 * used, before any query runs; otherwise the connection string is null and opening a connection
 * fails. ValidateDatabaseInfo stands apart as a holder whose string properties return "Not
 * defined" in place of empty values.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.Common;
using RallaRen.Longitude.Common.AlternateMapping;
using RallaRen.Longitude.Common.UserProfiles;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Unity;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using RallaRen.Library.ConfigurationStorageDAL;
using Microsoft.Data.SqlClient;

namespace RallaRen.LongitudePreviewServices.Search.DataAccess
{
    /// <summary>
    /// Runs queries and logging calls against the Longitude database, each over its own short-lived
    /// connection. Some methods catch, log and return a fallback value; GetScopes, GetConceptCloud
    /// and LogAction let exceptions reach the caller.
    /// </summary>
    public class LongitudeDataAccess
    {
        private const string sp_GetProcessedDocumentsInformation = "[dbo].[sp_GetProcessedDocumentsInformation]";
        private const string LongitudeIdsParamName = "@xmlIds";
        private const string sp_GetSearchKeywords = "[dbo].[sp_GetSearchKeywords]";
        private const string sp_GetLongitudeConfigurationValue = "[dbo].[sp_GetLongitudeConfigurationValue]";
        private const string sp_GetPropertiesValuesByScopeForKeywordSuggestion = "[dbo].[sp_GetPropertiesValuesByScopeForKeywordSuggestion]";
        private const string sp_GetScopes = "[dbo].[sp_GetScopes]";


        /// <summary>
        /// Configuration source for the connection string. Assigning it through the property also
        /// re-reads and caches the connection string.
        /// </summary>
        private IConfigurationManager m_ConfigurationManager;

        /// <summary>
        /// Unity sets this property after construction. The setter stores the manager and runs
        /// Init, which caches the current connection string and subscribes to later changes.
        /// </summary>
        [Dependency]
        public IConfigurationManager ConfigurationManager
        {
            get { return m_ConfigurationManager; }
            set
            {
                m_ConfigurationManager = value;
                Init();
            }
        }

        /// <summary>
        /// Cached connection string used by every command. It is null until ConfigurationManager is
        /// set or the internal constructor supplies a value.
        /// </summary>
        private string _connectionString;

        public LongitudeDataAccess()
        {
            if (m_ConfigurationManager != null)
                Init();
        }

        /// <summary>
        /// Reads the connection string before subscribing, so the cache already holds the current
        /// value when the first update event can arrive.
        /// </summary>
        private void Init()
        {
            Flush();
            m_ConfigurationManager.ConnectionUpdated += DatabaseConnectionUpdated;
        }

        /// <summary>
        /// Takes the connection string directly instead of reading it from configuration.
        /// CreateAlternateMappingManager falls back to this cached value when no manager is set.
        /// </summary>
        internal LongitudeDataAccess(string connectionString)
        {
            Flush(connectionString);
            if (m_ConfigurationManager != null)
                m_ConfigurationManager.ConnectionUpdated += DatabaseConnectionUpdated;
        }

        /// <summary>
        /// Reads through the ConfigurationManager property, so a manager must be set. Init and the
        /// ConnectionUpdated handler both rely on that.
        /// </summary>
        private void Flush()
        {
            Flush(ConfigurationManager.LongitudeDatabaseConnectionString);
        }

        private void Flush(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The configuration database connection setting has been updated, so 
        /// flush the cached connection string.
        /// </summary>
        public void DatabaseConnectionUpdated(object sender, EventArgs args)
        {
            Flush();
        }

        /// <summary>
        /// Records a preview. LogAction is virtual, so the elevated override in
        /// SPLongitudeDataAccess also applies here.
        /// </summary>
        public void PreviewAction(string documentUri, string concept, int userQueryHash, Guid userId)
        {
            LogAction(documentUri, concept, false, userQueryHash, userId);
        }

        /// <summary>
        /// Same as PreviewAction, but passes isDownload true, which selects the download procedure.
        /// </summary>
        public void DownloadAction(string documentUri, string concept, int userQueryHash, Guid userId)
        {
            LogAction(documentUri, concept, true, userQueryHash, userId);
        }


        /// <summary>
        /// Sends the ranked search results as XML to sp_GetConceptCloud, along with the requested
        /// cloud size. It returns one ConceptRank per row, in the order the procedure returns them.
        /// </summary>
        internal virtual List<ConceptRank> GetConceptCloud(List<IdentifierRank> topSearchResults,
                                                           int ConceptCloudSize)
        {
            SqlCommand cmd = new SqlCommand("dbo.sp_GetConceptCloud", new SqlConnection(ConnectionString))
                                {
                                    CommandType = System.Data.CommandType.StoredProcedure
                                };
            // For a single result with rank 0.5, this produces a Documents element holding one
            // Document element whose LongitudeIdentifier and Rank attributes carry that result's
            // values.
            SqlXml XMLDocuments = GetXML4ConceptCloud(topSearchResults);
            cmd.Parameters.AddWithValue("@documents", XMLDocuments);
            cmd.Parameters.AddWithValue("@cloudSize", ConceptCloudSize);
            IDataReader r = null;
            try
            {
                List<ConceptRank> ConceptRankCollection = new List<ConceptRank>();
                cmd.Connection.Open();
                r = cmd.ExecuteReader();

                while (r.Read())
                {
                    ConceptRank cr = new ConceptRank();
                    // The SqlDataReader typed getters do not convert values. Column 0 must be a
                    // string and column 1 a single-precision real, or the read throws
                    // InvalidCastException.
                    cr.Concept = r.GetString(0);
                    cr.Rank = r.GetFloat(1);
                    ConceptRankCollection.Add(cr);
                }
                return ConceptRankCollection;
            }
            finally
            {
                // The reader is closed before the connection, and both closes run even when the
                // procedure or a read throws. The exception still reaches the caller.
                if (r != null)
                    r.Close();
                if (cmd.Connection.State != ConnectionState.Closed)
                {
                    cmd.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first result set of sp_GetScopes, or null if the procedure returns no result
        /// set. Exceptions are not caught here.
        /// </summary>
        public virtual DataTable GetScopes()
        {
            SqlCommand cmd = NewCommand();
            cmd.CommandText = sp_GetScopes;

            return CommandResult(cmd);
        }

        private static ISqlConnectionStringProvider GetUserProfilesConnectionStringProvider()
        {
            return new UserProfilesConnectionStringProvider(new ConfigurationConnectionStringProvider());
        }

        /// <summary>
        /// Returns the procedure's output parameter. On any failure it logs the error and returns
        /// an empty string.
        /// </summary>
        public virtual string GetLongitudeConfigurationValue(string parameterName)
        {
            string defaultValue = string.Empty;

            try
            {
                SqlCommand cmd = NewCommand();
                cmd.CommandText = sp_GetLongitudeConfigurationValue;
                cmd.Parameters.Add(new SqlParameter("@ParameterName", System.Data.SqlDbType.NVarChar)).Value = parameterName;
                // The value comes back through this output parameter, not through a result row, so
                // the scalar result below is ignored.
                cmd.Parameters.Add(new SqlParameter("@ParameterValue", System.Data.SqlDbType.VarChar, 100));
                cmd.Parameters["@ParameterValue"].Direction = System.Data.ParameterDirection.Output;

                ScalarCommandResult(cmd);

                // Output values are filled once execution finishes, so reading them after the
                // connection has closed works. A NULL output arrives as DBNull, the string cast
                // throws, and the catch block returns the empty string.
                return (string)cmd.Parameters["@ParameterValue"].Value;
            }
            catch (Exception ex)
            {
                GetLogger().Error("GetLongitudeConfigurationValue", ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns every result set the procedure produces. It logs the error and returns null on
        /// failure, so callers must check for null.
        /// </summary>
        public virtual DataSet GetPropertiesValuesByScopeForKeywordSuggestion(int ScopeID)
        {
            try
            {
                SqlCommand cmd = NewCommand();
                cmd.CommandText = sp_GetPropertiesValuesByScopeForKeywordSuggestion;
                cmd.Parameters.Add(new SqlParameter("@ScopeID", System.Data.SqlDbType.Int)).Value = ScopeID;

                return CommandResultDataSet(cmd);
            }
            catch (Exception ex)
            {
                GetLogger().Error("GetPropertiesValuesByScopeForKeywordSuggestion", ex);
            }

            return null;
        }

        public virtual DataTable GetSearchKeywords(int count)
        {
            try
            {
                SqlCommand cmd = NewCommand();
                cmd.CommandText = sp_GetSearchKeywords;
                cmd.Parameters.Add(new SqlParameter("@MaxRecords", System.Data.SqlDbType.NVarChar)).Value = count;

                var result = CommandResult(cmd);
                // Makes Keyword the table's key. Duplicate keywords, or a null table when no
                // result set came back, throw here; the catch block then logs the error and the
                // empty fallback below is returned.
                result.PrimaryKey = new System.Data.DataColumn[] { result.Columns["Keyword"] };
                return result;
            }
            catch (Exception ex)
            {
                GetLogger().Error("GetSearchKeywords", ex);
            }

            // The fallback has the same Keyword and Rank columns and the same key as a successful
            // result, so callers see one table shape either way.
            var dataTable = new DataTable();
            dataTable.Columns.Add("Keyword", typeof(string));
            dataTable.Columns.Add("Rank", typeof(decimal));
            dataTable.PrimaryKey = new[] { dataTable.Columns["Keyword"] };
            return dataTable;
        }


        /// <summary>
        /// Logs one preview or download row through the matching procedure. The connection is
        /// always closed, and any SQL error reaches the caller.
        /// </summary>
        protected virtual void LogAction(string documentUri, string concept, Boolean isDownload,
                                         int userQueryHash, Guid userId)
        {
            string cmdType = isDownload ? "dbo.sp_LogDownload" : "dbo.sp_LogPreview";
            // The document URI is translated through the alternate mapping to its index URL before
            // being stored, so logged URIs match the indexed form.
            documentUri = CreateAlternateMappingManager().GetIndexUrl(documentUri);
            SqlCommand cmd = new SqlCommand(cmdType, new SqlConnection(ConnectionString))
                                {
                                    CommandType = CommandType.StoredProcedure
                                };
            try
            {
                cmd.Connection.Open();
                cmd.Parameters.Add("@documentUri", SqlDbType.NVarChar).Value = documentUri;
                cmd.Parameters.Add("@userid", SqlDbType.UniqueIdentifier).Value = userId;
                cmd.Parameters.Add("@concept", SqlDbType.NVarChar, 100).Value = concept;
                // The int hash widens losslessly into a BigInt column.
                cmd.Parameters.Add("@hash", SqlDbType.BigInt).Value = userQueryHash;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (cmd.Connection.State != ConnectionState.Closed)
                    cmd.Connection.Close();
            }
        }

        /// <summary>
        /// Read each time a command is built, so a command picks up the most recently flushed
        /// connection string.
        /// </summary>
        private string ConnectionString
        {
            get { return _connectionString; }
        }



        // Warning, this will only work for sql api atm
        private static DataTable CommandResult(SqlCommand cmd)
        {
            // Unwraps the first table of the filled DataSet. A procedure that returns no result
            // set yields null, not an empty table.
            DataSet ds = CommandResultDataSet(cmd);

            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }


        /// <summary>
        /// Fills a new DataSet with every result set of the command and closes the connection in
        /// the finally block, whether or not Fill succeeds.
        /// </summary>
        private static DataSet CommandResultDataSet(SqlCommand cmd)
        {
            var ds = new DataSet();
            try
            {
                // The connection is opened here, so the adapter leaves it open after Fill and the
                // finally block is the one that closes it.
                if (cmd.Connection.State != ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
                var adapter = new SqlDataAdapter(cmd);
                adapter.Fill(ds);
            }
            finally
            {
                if (cmd.Connection != null && cmd.Connection.State != ConnectionState.Closed)
                    cmd.Connection.Close();
            }

            return ds;
        }

        /// <summary>
        /// Runs the command and returns the first column of its first row, or null when there is
        /// none. It also fills the command's output parameters, which
        /// GetLongitudeConfigurationValue reads afterwards.
        /// </summary>
        private static object ScalarCommandResult(SqlCommand cmd)
        {
            object result = null;
            try
            {
                if (cmd.Connection.State != ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
                result = cmd.ExecuteScalar();
            }
            finally
            {
                if (cmd.Connection != null && cmd.Connection.State != ConnectionState.Closed)
                    cmd.Connection.Close();
            }

            return result;
        }

        private static string GetLongitudeIdentifiersXml(IEnumerable<string> ids)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ROOT");
            doc.AppendChild(root);
            foreach (string id in ids)
            {
                XmlElement idElement = doc.CreateElement("ID");
                idElement.SetAttribute("URL", id);
                doc.DocumentElement.PrependChild(idElement);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Creates a new log manager on every call and returns the logger for this type. The method
        /// is virtual so subclasses can supply a different logger.
        /// </summary>
        public virtual ILongitudeLog GetLogger()
        {
            var lm = new ASLogManager();
            return lm.GetLogger(typeof(LongitudeDataAccess));
        }

        /// <summary>
        /// Builds the concept cloud input as a UTF-16 XML document in memory: a Documents root
        /// holding one Document element per result, in list order.
        /// </summary>
        private SqlXml GetXML4ConceptCloud(List<IdentifierRank> topSearchResults)
        {
            Stream xmlStream = new MemoryStream();
            XmlWriter xmlWriter = new XmlTextWriter(xmlStream, Encoding.Unicode);

            // Write the start document tag
            xmlWriter.WriteStartDocument();

            xmlWriter.WriteStartElement("Documents");

            foreach (IdentifierRank singleResult in topSearchResults)
            {
                xmlWriter.WriteStartElement("Document");
                xmlWriter.WriteAttributeString("LongitudeIdentifier",
                                               singleResult.LongitudeIdentifier.ToString());
                // Rank is written with the invariant culture, so the decimal separator in the XML
                // does not depend on the thread culture.
                xmlWriter.WriteAttributeString("Rank", Convert.ToString(singleResult.Rank, CultureInfo.InvariantCulture));
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();

            // XmlTextWriter buffers its output. Without this flush the memory stream could be
            // incomplete when SqlXml takes it.
            xmlWriter.Flush();

            return new SqlXml(xmlStream);
        }

        /// <summary>
        /// Each command gets its own stored-procedure connection, which the result helpers open and
        /// close.
        /// </summary>
        private SqlCommand NewCommand()
        {
            return new SqlCommand { CommandType = CommandType.StoredProcedure, Connection = new SqlConnection(ConnectionString) };
        }

        private AlternateMappingManager CreateAlternateMappingManager()
        {
            // This reads the connection string from the configuration manager directly when one is
            // set, so it follows updates; otherwise it uses the cached field set by the internal
            // constructor.
            return new AlternateMappingManager(ConfigurationStorageFactory.GetInstance(ConfigurationManager != null ? ConfigurationManager.LongitudeDatabaseConnectionString : ConnectionString));
        }
    }

    /// <summary>
    /// Plain property bag holding a document identifier, its key concepts, and download, preview
    /// and popularity counts. Each property only reads or writes its backing field.
    /// </summary>
    internal class PropertiesQueryResult
    {
        private Guid m_DocumentIdentifier;
        private string m_KeyConcepts;
        private int m_DownloadCount;
        int m_previewCount;
        int m_PopularityScore;

        public System.Guid DocumentIdentifier
        {
            get { return m_DocumentIdentifier; }
            set { m_DocumentIdentifier = value; }
        }

        public string KeyConcepts
        {
            get { return m_KeyConcepts; }
            set { m_KeyConcepts = value; }
        }

        public int DownloadCOunt
        {
            get { return m_DownloadCount; }
            set { m_DownloadCount = value; }
        }

        public int PreviewCount
        {
            get { return m_previewCount; }
            set { m_previewCount = value; }
        }

        public int PopularityScore
        {
            get { return m_PopularityScore; }
            set { m_PopularityScore = value; }
        }
    }

    /// <summary>
    /// Runs each overridable data call inside SPSecurity.RunWithElevatedPrivileges. The base call
    /// therefore runs under the SharePoint application pool identity, which is what
    /// Windows-authenticated SQL connections see, and not as the current user.
    /// </summary>
    public class SPLongitudeDataAccess : LongitudeDataAccess
    {
        public override string GetLongitudeConfigurationValue(string parameterName)
        {
            string result = null;

            // The delegate returns nothing, so the base result is captured in a local variable and
            // returned after elevation ends. An exception thrown by the base call leaves the
            // delegate and reaches the caller.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                result = base.GetLongitudeConfigurationValue(parameterName);
            });

            return result;
        }

        public override DataSet GetPropertiesValuesByScopeForKeywordSuggestion(int ScopeID)
        {
            DataSet result = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                result = base.GetPropertiesValuesByScopeForKeywordSuggestion(ScopeID);
            });

            return result;
        }

        public override DataTable GetScopes()
        {
            DataTable result = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                result = base.GetScopes();
            });

            return result;
        }

        public override DataTable GetSearchKeywords(int count)
        {
            DataTable result = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                result = base.GetSearchKeywords(count);
            });

            return result;
        }

        /// <summary>
        /// Because the base PreviewAction and DownloadAction call the virtual LogAction, both
        /// public logging methods run elevated through this override.
        /// </summary>
        protected override void LogAction(string documentUri, string concept, Boolean isDownload, int userQueryHash, Guid userId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                base.LogAction(documentUri, concept, isDownload, userQueryHash, userId);
            });
        }

        internal override List<ConceptRank> GetConceptCloud(List<IdentifierRank> topSearchResults,
                                                          int ConceptCloudSize)
        {
            List<ConceptRank> result = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                result = base.GetConceptCloud(topSearchResults, ConceptCloudSize);
            });

            return result;
        }
    }

    /// <summary>
    /// Describes one database that was checked: its status, type, server, connection string,
    /// account and name. Each string property returns "Not defined" when its value is null or
    /// empty.
    /// </summary>
    public class ValidateDatabaseInfo
    {
        private const string NotDefinedMessage = "Not defined";

        string m_Server;
        ValidateDatabaseType m_DatabaseType;
        string m_ConnectionString;
        string m_UserAccount;
        string m_DatabaseName;

        public ValidateDatabaseInfo()
        {
        }

        public ValidateDatabaseInfo(ValidateDatabaseStatus status)
            : this()
        {
            Status = status;
        }

        public ValidateDatabaseInfo(ValidateDatabaseStatus status, ValidateDatabaseType databaseType)
            : this(status)
        {
            m_DatabaseType = databaseType;
        }

        public ValidateDatabaseInfo(ValidateDatabaseStatus status, string server, string connectionString, ValidateDatabaseType databaseType)
        {
            Status = status;
            m_Server = server;
            m_ConnectionString = connectionString;
            m_DatabaseType = databaseType;
        }

        public ValidateDatabaseInfo(ValidateDatabaseStatus status, string server, string connectionString)
            : this(status)
        {
            m_Server = server;
            m_ConnectionString = connectionString;
        }

        /// <summary>
        /// Derives the server and the database name from the connection string. For example, "Data
        /// Source=db1;Initial Catalog=Cfg" gives Server "db1" and DatabaseName "Cfg".
        /// </summary>
        public ValidateDatabaseInfo(ValidateDatabaseStatus status, string connectionString)
            : this(status, GetServerNameFromConnectionString(connectionString), connectionString)
        {
            m_DatabaseName = GetDatabaseNameFromConnectionString(connectionString);
        }

        public ValidateDatabaseInfo(ValidateDatabaseStatus status, string connectionString, ValidateDatabaseType databaseType)
            : this(status, connectionString)
        {
            m_DatabaseType = databaseType;
        }

        public ValidateDatabaseStatus Status { get; set; }

        /// <summary>
        /// A connection string without a data source parses to an empty DataSource; it is stored as
        /// empty and shown as "Not defined".
        /// </summary>
        public string Server
        {
            get
            {
                if (string.IsNullOrEmpty(m_Server))
                {
                    return NotDefinedMessage;
                }
                return m_Server;
            }
            set
            {
                m_Server = value;
            }
        }

        public string ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(m_ConnectionString))
                {
                    return NotDefinedMessage;
                }
                return m_ConnectionString;
            }
            set
            {
                m_ConnectionString = value;
            }
        }

        /// <summary>
        /// Unlike the string properties, this has no fallback and returns the enum's default value
        /// when it was never set.
        /// </summary>
        public ValidateDatabaseType DatabaseType
        {
            get
            {
                return m_DatabaseType;
            }
            set
            {
                m_DatabaseType = value;
            }
        }

        public string UserAccount
        {
            get
            {
                if (string.IsNullOrEmpty(m_UserAccount))
                {
                    return NotDefinedMessage;
                }

                return m_UserAccount;
            }
            set
            {
                m_UserAccount = value;
            }
        }

        public string DatabaseName
        {
            get
            {
                if (string.IsNullOrEmpty(m_DatabaseName))
                {
                    return NotDefinedMessage;
                }

                return m_DatabaseName;
            }
            set
            {
                m_DatabaseName = value;
            }
        }

        /// <summary>
        /// Maps the database type to a display label. Any value not listed, including an unset
        /// type, gives an empty string.
        /// </summary>
        public string GetDatabaseTypeString()
        {
            switch (m_DatabaseType)
            {
                case ValidateDatabaseType.Configuration:
                    return "Configuration";
                case ValidateDatabaseType.PreviewCache:
                    return "Preview cache";
                case ValidateDatabaseType.UserProfiles:
                    return "UserProfiles";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// SqlConnectionStringBuilder throws on a malformed connection string. Any such exception
        /// is swallowed and "Not defined" is returned in place of a server name.
        /// </summary>
        public static string GetServerNameFromConnectionString(string connString)
        {
            try
            {
                return new SqlConnectionStringBuilder(connString).DataSource;
            }
            catch
            {
                // Ignore this message - not critical
                return NotDefinedMessage;
            }
        }

        public static string GetDatabaseNameFromConnectionString(string connString)
        {
            try
            {
                return new SqlConnectionStringBuilder(connString).InitialCatalog;
            }
            catch
            {
                // Ignore this message - not critical
                return NotDefinedMessage;
            }
        }
    }
}
