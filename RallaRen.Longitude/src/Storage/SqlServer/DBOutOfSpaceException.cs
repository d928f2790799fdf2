using System;
using System.Data.Common;

namespace RallaRen.Longitude.Storage.SqlServer
{
    /// <summary>
    /// Report when DB is running out of space
    /// </summary>
    [Serializable]
    public class DBOutOfSpaceException : DbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DBOutOfSpaceException"/> class.
        /// </summary>
        public DBOutOfSpaceException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DBOutOfSpaceException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public DBOutOfSpaceException(string message, Exception ex) : base(message, ex)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DBOutOfSpaceException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public DBOutOfSpaceException(string message) : base(message)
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
            // The fixed message replaces whatever text the constructor received.
            get { return "DB running out of space. Check the disk space."; }
        }
    }
}
