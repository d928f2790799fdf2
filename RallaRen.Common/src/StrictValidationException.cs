/*
 * ErrorHandler throws this in strict mode. It echoes the wrapped error's message, so the wrapped
 * error must not be null.
 */
using System;

namespace RallaRen
{
    internal class StrictValidationException : ApplicationException
    {
        public StrictValidationException(Exception innerException)
            : base( $"Strict validation exception: {innerException.Message}", innerException)
        { }
    }
}
