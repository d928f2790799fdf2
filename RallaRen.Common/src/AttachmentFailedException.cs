/*
 * Reports a failed attachment by joining its file name with the inner error's message, so the
 * inner exception must not be null.
 */
using System;

namespace RallaRen
{
    public class AttachmentFailedException : ApplicationException
    {
        public AttachmentFailedException(string fileName, Exception innerException)
            : base(
                $"Could not process attachment '{fileName}': {innerException.Message}",
                innerException)
        { }
    }
}
