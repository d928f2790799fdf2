/*
 * Exception type for SharePoint index access failures; constructors without a message use a fixed
 * default text.
 */
using System;
using System.Security;

namespace RallaRen.Longitude.SharepointProvider
{        
    [Serializable]
    public class SharePointException : ApplicationException
    {
        const string DefaultExceptionMessage = "Unexpected exception while accessing the SharePoint Index";
        public SharePointException()
            : base(DefaultExceptionMessage)
        { }

        /// <summary>
        /// Keeps the default message and stores the caught exception as the inner exception.
        /// </summary>
        public SharePointException(Exception e)
            : base(DefaultExceptionMessage, e)
        { }

        public SharePointException(string message)
            : base(message)
        { }

        public SharePointException(string message, Exception e)
            : base(message, e)
        { }
    }
}
