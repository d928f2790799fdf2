using Microsoft.Data.SqlClient;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;

using RallaRen.Longitude.SharepointProvider.Common;

using RallaRen.Longitude.Common.SharepointProvider.Common;

namespace RallaRen.Longitude.SharepointProvider
{
    /// <summary>
    /// An instance of this class does some query and get sources crawled by SPS 2010.
    /// </summary>
    public class SPSIndexReader2010 : SPSIndexReader
    {
        #region constructor.

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="adminDbConnectionString">Connection string for Sharepoint 2010 admin database</param>
        public SPSIndexReader2010(string adminDbConnectionString)
            : base(new SqlConnection(adminDbConnectionString))
        {
            // The property store connection strings are resolved once, at construction, from the
            // admin database.
            m_PropertyStoreDatabaseConnectionStrings = PropertyStoreDatabaseFinder.GetPropertyStoreDatabaseConnectionStrings(adminDbConnectionString);
        }

        #endregion

        #region public virtual.

        /// <summary>
        /// Gets docments from index where session id is greater than parameter.
        /// </summary>
        /// <param name="leastSessionID">Least collection session id to get.</param>
        /// <returns>Datatable containing documents.</returns>
        public override DataTable GetDocumentsBySessionID(int leastSessionID)
        {
            // The order of names must match the index constants SessionIdentifier through
            // LongitudeContentClass, because the pid array is read by position.
            List<string> propertyNames = new List<string>
            {
                ManagedPropertiesConstants.SessionIdentifierName,
                ManagedPropertiesConstants.LongitudeIdentifierFieldName,
                ManagedPropertiesConstants.FileSize,
                ManagedPropertiesConstants.LastModifiedTimeFieldName,
                ManagedPropertiesConstants.LongitudeContentTypeFieldName,
                ManagedPropertiesConstants.LongitudeContentClassName
            };

            DataSet resultTable = GetPropertiesFromSharepoint(propertyNames.ToArray(), leastSessionID);
            if (resultTable.Tables.Count > 0)
            {
                // Only the first table is returned. When several property stores were queried,
                // their results were already merged into it.
                return resultTable.Tables[0];
            }

            return null;
        }
        #endregion

        #region protected virtual.

        /// <summary>
        /// Creates SqlCommand that gets required statistics.
        /// </summary>
        /// <param name="pids">The pids.</param>
        /// <param name="leastSessionID">The least Session ID.</param>
        /// <returns>SqlCommand that gets required statistics.</returns>
        protected override DbCommand CreateGetDocumentPropertiesCommand(int[] pids, int leastSessionID)
        {
            // Exactly six pids are required, one per column index constant. A different count
            // would misplace or overrun the template arguments.
            if (pids.Length != 6)
            {
                throw new ArgumentException("Invalid number of managed property ids: " + pids.Length, "pids");
            }

            StringBuilder queryBuilder = new StringBuilder();

            // The pids and the session id are formatted into the text rather than bound as
            // parameters. Invariant culture keeps the numbers free of group separators.
            queryBuilder.AppendFormat(
                CultureInfo.InvariantCulture,
                QueryTemplate,                      
                pids[SessionIdentifier],            // Sharepoint pid of the CollectionVersion 
                pids[LongitudeIdentifier],          // Sharepoint pid of the LongitudeIdentifier
                pids[FileSize],                     // Sharepoint pid of the FileSize 
                leastSessionID,                     // Collection session id of the documents that need statistics
                pids[LastModifiedTime],             // Sharepoint pid of the LastModifiedTime 
                pids[LongitudeContentType],         // Sharepoint pid of the LongitudeContentType
                pids[LongitudeContentClass]);       // Sharepoint pid of the LongitudeContentClass

            return new SqlCommand
                       {
                           CommandText = queryBuilder.ToString(),
                           CommandType = CommandType.Text
                       };
        }                                   

        #endregion

        #region private methods.

        /// <summary>
        /// A delegate for operation to be done as an asynchronous task.
        /// </summary>
        /// <param name="command">Command to execute.</param>
        /// <returns>Resultant table.</returns>
        private delegate DataSet AsyncPropertyGetDelegate(SqlCommand command);

        /// <summary>
        /// Retrieves datatable from the database, using the given command.
        /// </summary>
        /// <param name="command">Command to execute.</param>
        /// <returns>The datatable thus retrieved.</returns>
        private static DataSet PropertyGet(SqlCommand command)
        {
            DataSet table = new DataSet();
            // SqlDataAdapter.Fill opens and closes the connection itself when the connection is
            // not yet open.
            new SqlDataAdapter(command).Fill(table);
            return table;
        }
        
        /// <summary>
        /// Gets properties from database.
        /// </summary>
        /// <param name="pids">PIDs for desired properties.</param>
        /// <param name="leastSessionID">Least collection session id to get.</param>
        /// <returns>Datatable containing the properties.</returns>
        protected override DataSet GetDocumentProperties(int[] pids, int leastSessionID)
        {
            if (m_PropertyStoreDatabaseConnectionStrings == null)
            {
                throw new Exception("List of connection string to Sharepoint 2010 PropertyStore databases is not initialized");
            }

            DataSet result = new DataSet();
            // A single store is queried synchronously. With several stores, one query runs per
            // store in parallel.
            if (m_PropertyStoreDatabaseConnectionStrings.Length == 1)
            {
                SqlCommand command = (SqlCommand)CreateGetDocumentPropertiesCommand(pids, leastSessionID);
                command.Connection = new SqlConnection(m_PropertyStoreDatabaseConnectionStrings[0]);
                LogCommandText(command);
                result = PropertyGet(command);
            }
                
            else
            {
                List<IAsyncResult> asyncRequests = new List<IAsyncResult>();

                foreach(string connectionString in m_PropertyStoreDatabaseConnectionStrings)
                {
                    SqlCommand command = (SqlCommand)CreateGetDocumentPropertiesCommand(pids, leastSessionID);
                    command.Connection = new SqlConnection(connectionString);
                    LogCommandText(command);
                    AsyncPropertyGetDelegate asyncTask = PropertyGet;
                    // Delegate BeginInvoke is available only on .NET Framework, which this library
                    // targets.
                    asyncRequests.Add(asyncTask.BeginInvoke(command, null, null));
                }

                foreach (IAsyncResult asyncRequest in asyncRequests)
                {
                    // Waiting on the requests in order still gathers every result, because the
                    // queries already run at the same time.
                    asyncRequest.AsyncWaitHandle.WaitOne();
                    System.Runtime.Remoting.Messaging.AsyncResult returnResult = (System.Runtime.Remoting.Messaging.AsyncResult)asyncRequest;
                    // EndInvoke must be called on the same delegate that started the call, and it
                    // rethrows any exception thrown by the query.
                    DataSet tableFoundOnSqlInstance = ((AsyncPropertyGetDelegate)returnResult.AsyncDelegate).EndInvoke(returnResult);
                    // Merging adds the rows of each store into one table of the same shape.
                    result.Merge(tableFoundOnSqlInstance);
                }
            }

            return result;
        }
        
        #endregion

        #region private members.

        private readonly string[] m_PropertyStoreDatabaseConnectionStrings;

        #endregion

        #region constants.
        /// <summary>
        /// Query template.
        /// </summary>
        private const string QueryTemplate =
            @"SELECT 
                lngId.strVal2 AS LongitudeIdentifier ,
                pathAlias.Url AS [Path], 
                FileSize.llVal AS [Size], 
                '' AS ContentSource, 
                LastModifiedTime.llVal AS [LastModifiedTime], 
                ContentType.strVal2 AS [ContentType],  
                ContentClass.strVal2 AS [ContentClass]  
                FROM 
                    [dbo].[MSSDocProps] lngId 
                INNER JOIN [dbo].[MSSDocResults] pathAlias ON ( PathAlias.docId = lngId.docId ) 
                INNER JOIN [dbo].[MSSDocProps] FileSize ON ( FileSize.docId = lngId.docId AND FileSize.Pid = {2} ) 
                INNER JOIN [dbo].[MSSDocProps] LastModifiedTime ON ( LastModifiedTime.docId = lngId.docId AND LastModifiedTime.Pid = {4} ) 
                LEFT JOIN [dbo].[MSSDocProps] ContentType ON ( ContentType.docId = lngId.docId AND ContentType.Pid = {5} ) 
                LEFT JOIN [dbo].[MSSDocProps] ContentClass ON (ContentClass.docId = lngId.docId AND ContentClass.Pid = {6} ) 
                WHERE  
                    lngId.Pid = {1} AND lngId.docid in 
                    ( SELECT DISTINCT docId FROM [dbo].[MSSDocProps] WHERE pid = {0} AND llVal= {3} )";

        #endregion constants.

        #region Column Definitions.

        /// <summary>
        /// The session identifier
        /// </summary>
        private const int SessionIdentifier = 0;

        /// <summary>
        /// The longitude identifier
        /// </summary>
        private const int LongitudeIdentifier = 1;

        /// <summary>
        /// The file size
        /// </summary>
        private const int FileSize = 2;

        /// <summary>
        /// The last modified time
        /// </summary>
        private const int LastModifiedTime = 3;

        /// <summary>
        /// Longitude content type
        /// </summary>
        private const int LongitudeContentType = 4;

        /// <summary>
        /// Longitude content class
        /// </summary>
        private const int LongitudeContentClass = 5;

        #endregion Column Definitions.
    }
}
