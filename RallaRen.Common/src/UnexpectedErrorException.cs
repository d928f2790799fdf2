/*
 * Wraps an unexpected error from a named component, such as "Compound file reader". The cause's
 * message is appended only when a cause is given.
 */
using System;

namespace RallaRen
{
    public class UnexpectedErrorException : ConversionException
    {
        public UnexpectedErrorException(string location, Exception e)
            : base( e != null ? $"{location} has encountered an unexpected error: {e.Message}" : $"{location} has encountered an unexpected error.", e)
        { }
    }
}
