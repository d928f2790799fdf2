using System;

namespace RallaRen.Longitude.Storage.SqlServer
{
    /// <summary>
    /// This exception is being thrown when the attempt to insert a document into the repository failed 
    /// because the document should have been ignored rather than updated (a newer version is already stored).
    /// </summary>
    [Serializable]
    internal class IgnoreDocumentException : Exception
    {
        /// <summary>
        /// The constructors only forward to Exception and add no data, so callers recognise the
        /// skip case by type alone.
        /// </summary>
        public IgnoreDocumentException() : base() { }
        public IgnoreDocumentException(string message, Exception ex) : base(message, ex) { }
        public IgnoreDocumentException(string message) : base(message) { }
    }
}
