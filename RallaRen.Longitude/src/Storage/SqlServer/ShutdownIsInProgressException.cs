using System;
using System.Data.Common;

namespace RallaRen.Longitude.Storage.SqlServer
{
    /// <summary>
    /// SqlServer performs shutdown when connection is closed.
    /// if ConnectionPoolung=true, there will be a lot of such exceptions in log:
    /// "SHUTDOWN is in progress. Login failed.       for user 'SA', HOST: 'null'"
    /// So, create special exception to process it in all related methods
    /// (RallaRen.Longitude.ServerSideImportProcessor.ImportFailedException is not suitable)
    /// </summary>
    [Serializable]
    public class ShutdownIsInProgressException : DbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShutdownIsInProgressException"/> class.
        /// </summary>
        public ShutdownIsInProgressException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShutdownIsInProgressException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public ShutdownIsInProgressException(string message, Exception ex) : base(message, ex)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShutdownIsInProgressException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ShutdownIsInProgressException(string message) : base(message)
        {
        }

        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        /// <returns>
        /// The error message that explains the reason for the exception, or an empty string("").
        /// </returns>
        public override string Message
        {
            // Returns the fixed message regardless of the constructor argument, so callers can
            // check for this case by type rather than by parsing message text.
            get { return "SHUTDOWN is in progress. Login failed."; }
        }
    }
}
