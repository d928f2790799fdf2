/*
 * Reports corrupted data at a named location. The cause's message is appended only when a cause is
 * given.
 */
using System;

namespace RallaRen
{
    public class CorruptedDataException : UnreadableDataException
    {
        public CorruptedDataException(string location, Exception e)
            : base( e != null ? $"{location} is corrupted: {e.Message}" : $"{location} is corrupted.", e)
        { }
    }
}
