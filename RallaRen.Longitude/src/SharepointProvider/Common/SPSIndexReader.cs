using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace RallaRen.Longitude.SharepointProvider.Common
{
    /// <summary>
    /// An instance of this class does some query and get sources crawled by SPS.
    /// </summary>
    public abstract class SPSIndexReader : IIndexReader
    {
        #region protected virtual.

        /// <summary>
        /// Creates SqlCommand that gets required statistics.
        /// </summary>
        /// <param name="pids">The pids.</param>
        /// <param name="leastSessionID">The least Session ID.</param>
        /// <returns>SqlCommand that gets required statistics.</returns>
        protected abstract DbCommand CreateGetDocumentPropertiesCommand(int[] pids, int leastSessionID);

        #endregion

        #region public abstract

        /// <summary>
        /// Gets docments from index where session id is greater than parameter.
        /// </summary>
        /// <param name="leastSessionID">Least collection session id to get.</param>
        /// <returns>Datatable containing documents.</returns>
        public abstract DataTable GetDocumentsBySessionID(int leastSessionID);

        #endregion

        #region constructor.

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sharepointDBConnection">Sharepoint database connection, get statistics from this database.</param>
        public SPSIndexReader(DbConnection sharepointDBConnection)
        {
            SharepointDBConnection = sharepointDBConnection;

            // The switch named "SharepointProvider" sets the level for both the command-text log
            // and the timing log.
            m_TraceSwitch = new TraceSwitch("SharepointProvider", "Logs any event related to the retrieval of Sharepoint data");
            
            // The cache shares the admin connection, so it must not be called while
            // GetDocumentProperties holds that connection open.
            m_ManagedPropertyCache = new ManagedPropertyCache(SharepointDBConnection);
        }

        #endregion

        #region public properties.

        /// <summary>
        /// Sharepoint database connection, get statistics from this database.
        /// </summary>
        protected DbConnection SharepointDBConnection
        {
            get;
            private set;
        }

        #endregion
                
        #region public methods.

        /// <summary>
        /// Deletes metadata related to the specified document
        /// </summary>
        /// <param name="documentUri">The identifier of the document</param>
        /// <returns>True if metadata has been deleted, false otherwise</returns>
        public bool DeleteMetadata(string documentUri)
        {
            // This reader never deletes anything and always reports false.
            return false;
        }

        #endregion
      
        #region protected methods.

        /// <summary>
        /// Gets statistics from SQL server instance.
        /// </summary>
        /// <param name="properties">Required statistics.</param>
        /// <param name="leastSessionID">The least collection session ID to retrieve.</param>
        /// <returns>Datatable containing all statistics.</returns>
        protected DataSet GetPropertiesFromSharepoint(string[] properties, int leastSessionID)
        {
            // stop watch to measure the execution time of this method
            using (new ExecutionTimeLogger(m_TraceSwitch))
            {
                // Pids are resolved before the timing block ends, so a cache miss adds its round
                // trip to the logged time.
                int[] pids = m_ManagedPropertyCache.GetPropertyIds(properties);

                return GetDocumentProperties(pids, leastSessionID);
            }
        }

        #region protected internal methods.

        /// <summary>
        /// Gets properties from database.
        /// </summary>
        /// <param name="pids">PIDs for desired properties.</param>
        /// <param name="leastSessionID">Least collection session id to get.</param>
        /// <returns>Datatable containing the properties.</returns>
        protected virtual DataSet GetDocumentProperties(int[] pids, int leastSessionID)
        {
            // we are going to make a range query on the serial number
            // tracking the least session id we have requested to avoid serching for 
            // the same data twice.
            DataSet resultTable = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();

            // create the SqlCommand object
            adapter.SelectCommand = PrepareGetDocumentPropertiesCommand(pids, leastSessionID);
            try
            {
                // open the connection and fill in the DataSet object
                SharepointDBConnection.Open();
                adapter.Fill(resultTable);
            }
            finally
            {
                // close the connection
                SharepointDBConnection.Close();
            }
            return resultTable;
        }

        #endregion

        #endregion methods.

        #region private methods.
        /// <summary>
        /// Prepares the command before invoking the database for the records.
        /// </summary>
        /// <param name="pids">The Pids.</param>
        /// <param name="leastSessionID">Least Sesion Id.</param>
        /// <returns>Returns sql command with text set to appropriate query.</returns>
        private SqlCommand PrepareGetDocumentPropertiesCommand(int[] pids, int leastSessionID)
        {
            DbCommand command = CreateGetDocumentPropertiesCommand(pids, leastSessionID);
            command.Connection = SharepointDBConnection;
            LogCommandText(command);
            return (SqlCommand)command;
        }

        /// <summary>
        /// Logs command text.
        /// </summary>
        /// <param name="command">Command object in use, from which command text is to be retrieved.</param>
        protected void LogCommandText(DbCommand command)
        {
            LogHelper.WriteVerbose(
                string.Format(
                    "GetDocumentProperties command text:  {0} ", 
                    command.CommandText),
                m_TraceSwitch);  

        }

        #endregion methods.

        #region private members.
        
        private readonly TraceSwitch m_TraceSwitch;
        private readonly ManagedPropertyCache m_ManagedPropertyCache;
       
        #endregion private members.

        #region private class.

        /// <summary>
        /// A helper class for logging the total time a method took to execute.
        /// </summary>
        internal class ExecutionTimeLogger : IDisposable
        {
            /// <summary>
            /// Initializes a new instance of the ExecutionTimeLogger class.
            /// </summary>
            /// <param name="traceSwitch">The trace switch to use for verbosity.</param>
            public ExecutionTimeLogger(TraceSwitch traceSwitch)
            {
                m_TraceSwitch = traceSwitch;
                m_Stopwatch.Start();
            }

            #region public methods.
            /// <summary>
            /// Stop the stopwatch, and output the execution time.
            /// </summary>
            public void Dispose()
            {
                m_Stopwatch.Stop();
                // Only the Seconds and Milliseconds components are printed, so a run of 1 minute
                // 2.5 seconds logs as "2s 500ms".
                LogHelper.WriteVerbose(
                    string.Format(
                        "GetDocumentProperties executed in {0}s {1}ms", 
                        m_Stopwatch.Elapsed.Seconds,
                        m_Stopwatch.Elapsed.Milliseconds), m_TraceSwitch);  
            }
            #endregion

            #region private members
            private readonly TraceSwitch m_TraceSwitch;
            private readonly Stopwatch m_Stopwatch = new Stopwatch();                 
            #endregion
        }

        #endregion private class.
    }
}
