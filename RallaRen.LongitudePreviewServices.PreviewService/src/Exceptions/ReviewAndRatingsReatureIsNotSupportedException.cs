/*
 * Exception signalling that the license lacks the reviews and ratings feature. Message is
 * overridden, so the fixed text is always returned.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class ReviewAndRatingsReatureIsNotSupportedException : Exception
    {
        private const string m_Message = "Web method can not be executed because your license doesnt support reviews and ratings feature.";

        public override string Message
        {
            get { return m_Message; }
        }
    }
}
