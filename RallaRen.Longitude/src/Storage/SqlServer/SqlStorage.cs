/*
 * SqlStorage keeps a DbConnection for SQL Server storage, a trace switch and a set of constants
 * for SQL error numbers, update return codes and log message templates. The constructor creates
 * the trace switch, Connect must be called to supply the connection, and Dispose runs the standard
 * dispose pattern.
 */
using System;
using System.Data.Common;
using System.Diagnostics;

using log4net;

namespace RallaRen.Longitude.Storage.SqlServer
{
    /// <summary>
    /// This component is in charge of holding all Longitude objects persistently in SQL Server.
    /// </summary>
    public class SqlStorage : IDisposable
    {
        //- Attributes -----------------------------------------------------//
        private const int SqlTimeoutError = -2;
        /// <summary>
        /// SQL Server error 2627 is the unique key violation, the same number that
        /// UniqueConstraintViolationSqlError holds below.
        /// </summary>
        private const int SqlConstraintViolationError = 2627;
        private const float TimeOutPerPage = 0.3f;
        private const int DefaultSqlConnectionTimeOut = 15;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(SqlStorage));
        public const long NewerVersionInStore = 0;
        public const long DocumentNotInStore = -1;
        /// <summary>
        /// Not a constant and protected, so a derived class can change how many retries are
        /// allowed.
        /// </summary>
        protected int MaxRetriesCount = 5;
        private const int UniqueConstraintViolationSqlError = 2627;//-- "Violation of unique constraint %.*ls.  Cannot insert duplicate key in object '%.*ls'.%ls"
        private const int DiskFullError = 1105;//-- "Could not allocate space for object %.*ls%.*ls%ls%.*ls%.*ls%ls%.*ls%.*ls%ls%.*ls%.*ls in database '%.*ls' because the '%.*ls' filegroup is full."
        private const int UnableToConnect = 2;
        private const int ShutdownIsInProgress = 6005;
        private const int NewerVersionInStoreSqlError = 50001;
        private const string TraceSwithName = "DAL";
        private const string TraceSwithDescription = "Data Access Layer";
        private const long NoUpdateOlderSessionIdentifier = 0;
        private const string UnexpectedUpdateReturnValue = "The update command returned the unexpected value of {0} for this document";
        private const string DocumentWithOlderSessionIdentifier = "{0} has been ignored. A more recent copy is already stored in the cache";
        private const string DocumentWithNoLongitudeIdentifier = "The document provided does not have a Longitude Identifier value";
        private const string DocumentWithNoPages = "The document provided does not have any pages";
        private const string DocumentImportStatisticMsg = "Document '{0}' ({1} pages) inserted in DB in {2} millisecond";
        private const string SqlTimeOutErrorMsg = "Time out when {0} document {1}";
        private const string UniqueConstraintViolationErrorMsg = "Document {0} ({1}) failed to update (unique constraint violation)";

        /// <summary>
        /// Positive codes are outcomes of an update, negative ones are lock conditions meant to be
        /// retried later, and -999 marks a parameter error.
        /// </summary>
        enum UpdateDocumentReturnCode
        {
            VersionIsOld = 1,
            DocumentIsUpdated = 2,
            DocumentShouldBeImported = 3,
            RetryLater_LockRequestTimedOut = -1,
            RetryLater_LockRequestCancelled = -2,
            RetryLater_LockRequestDeadlockVictim = -3,
            ParameterError = -999
        }

        /// <summary>
        /// Trace level switch for this class
        /// </summary>
        private System.Diagnostics.TraceSwitch m_TraceLevel;
        /// <summary>
        /// Connection to the Sql Server database
        /// </summary>
        private DbConnection m_Connection;

        //- 'Lifetime' -----------------------------------------------------//
        public SqlStorage()
        {
            // A TraceSwitch takes its level from the application configuration entry named "DAL",
            // and stays Off when no entry is configured.
            m_TraceLevel = new TraceSwitch(TraceSwithName, TraceSwithDescription);
        }

        //- Public Methods -------------------------------------------------//
        public void Connect(DbConnection connection)
        {
            // The connection is stored just as given and is not opened here, so the caller decides
            // its state before storage work begins.
            m_Connection = connection;
        }

        public void Close()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        //- IDispose -------------------------------------------------------//
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done the cleanup, so the garbage collector is told not to
            // run a finalizer for this object as well.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// disposing is true when reached from Dispose() and false when reached from a finalizer,
        /// where other managed objects must not be touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
    }
}
