using System;

namespace RallaRen.Longitude.Storage.SqlServer
{
    /// <summary>
    /// This exception is being thrown when the attempt to insert a document into the repository failed
    /// because sql operation timed out
    /// </summary>
    [Serializable]
    internal class NeedRetryException : Exception
    {
        /// <summary>
        /// This type carries no retry count, so callers tell retryable failures from others by type
        /// alone.
        /// </summary>
        public NeedRetryException() : base() { }
        public NeedRetryException(string message, Exception ex) : base(message, ex) { }
        public NeedRetryException(string message) : base(message) { }
    }
}
