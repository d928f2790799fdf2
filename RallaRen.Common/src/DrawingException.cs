/*
 * Signals a drawing that cannot be parsed and prefixes the given reason.
 */
using System;

namespace RallaRen
{
    public class DrawingException : ApplicationException
    {
        public DrawingException(string message)
            : base($"Cannot parse drawing: {message}")
        { }
    }
}
