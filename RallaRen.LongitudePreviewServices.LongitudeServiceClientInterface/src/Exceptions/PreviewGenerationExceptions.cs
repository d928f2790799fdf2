using System;

namespace RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface.Exceptions
{
    /// <summary>The on-demand preview generation service could not be reached.</summary>
    public class PreviewGenerationServiceNotAvailableException : Exception
    {
        public PreviewGenerationServiceNotAvailableException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>The preview generation service answered with a fault.</summary>
    public class PreviewGenerationFailedException : Exception
    {
        public PreviewGenerationFailedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
