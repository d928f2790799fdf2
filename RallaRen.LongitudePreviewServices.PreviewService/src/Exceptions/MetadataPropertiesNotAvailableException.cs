/*
 * Exception raised when a document's requested metadata properties cannot be obtained. Both
 * constructors use the same fixed message, and one of them also keeps the underlying cause as the
 * inner exception.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class MetadataPropertiesNotAvailableException : Exception
    {
        private const string METADATA_NOT_EXISTS = "Requested Metadata properties for this document are unavailable.";

        public MetadataPropertiesNotAvailableException()
            : base(METADATA_NOT_EXISTS)
        {
        }
        public MetadataPropertiesNotAvailableException(Exception innerException)
            : base(METADATA_NOT_EXISTS, innerException)
        {
        }
    }
}
