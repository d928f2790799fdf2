/*
 * Exception type that carries only a caller-supplied message about a failed export.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class ExportException : Exception
    {
        public ExportException(string message) : base(message)
        {
        }
    }
}
