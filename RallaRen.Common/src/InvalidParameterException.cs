/*
 * Rejects a bad parameter with a prefixed message and no inner exception.
 */
using System;

namespace RallaRen
{
    public class InvalidParameterException : ApplicationException
    {
        public InvalidParameterException(string message)
            : base( $"Invalid parameter: {message}")
        { }
    }
}
