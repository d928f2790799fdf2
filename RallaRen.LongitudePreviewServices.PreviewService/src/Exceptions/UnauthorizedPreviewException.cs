/*
 * Exception for a preview request refused with HTTP 401. The document URI is formatted into the
 * fixed message through its {0} placeholder and is also kept in DocumentUri for callers.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class UnauthorizedPreviewException : Exception
    {
        private const string UNAUTHORIZED_PREVIEW = "{0} - System throws an exception saying the request was unauthorized with HTTP status code 401.";

        public string DocumentUri { get; private set; }

        public UnauthorizedPreviewException(string documentUri)
            : base(string.Format(UNAUTHORIZED_PREVIEW, documentUri))
        {
            DocumentUri = documentUri;
        }
    }
}
