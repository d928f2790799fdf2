/*
 * Exception subclass with no members of its own, only the parameterless, message and
 * message-plus-inner-exception constructors that forward to Exception.
 */
using System;

namespace RallaRen.Longitude.BrowserFilter
{
    public class InvalidSupportedViewerException : Exception
    {
        public InvalidSupportedViewerException()
        {
        }
        public InvalidSupportedViewerException(string message)
            : base(message)
        {
        }
        public InvalidSupportedViewerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
