/*
 * Exception signalling that the license lacks the research notebook feature. Message is
 * overridden, so the fixed text is always returned.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class ResearchNotebookFeatureIsNotSupportedException : Exception
    {
        private const string m_Message = "Web method can not be executed because your license doesnt support research notebook feature.";

        public override string Message
        {
            get { return m_Message; }
        }
    }
}
