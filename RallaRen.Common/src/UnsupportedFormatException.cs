/*
 * Unreadable-data error for file formats that are not handled, with a prefixed message. The second
 * constructor also keeps the underlying cause.
 */
using System;

namespace RallaRen
{
    public class UnsupportedFormatException : UnreadableDataException
    {
        public UnsupportedFormatException(string message)
            : base( $"Unsupported file format: {message}", null)
        { }

        public UnsupportedFormatException(string message, Exception innerException)
            : base( $"Unsupported file format: {message}", innerException)
        { }
    }
}
