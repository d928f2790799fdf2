/*
 * Defines the exceptions raised when a document or page preview cannot be found. Each formats its
 * message from the URI, plus the page number for pages, and keeps those values in properties that
 * only the constructor sets.
 */
using System;

namespace RallaRen.SmartPreviews.DocumentPreviewProvider
{
    public class DocumentPagePreviewNotAvailableException : Exception
    {
        /// <summary>
        /// {0} takes the URI and {1} the page number; for example, ("a.pdf", 3) gives "[a.pdf, Page
        /// No:3] Preview for the requested page is not available."
        /// </summary>
        private const string PAGE_PREVIEW_NOT_AVAILABLE = "[{0}, Page No:{1}] Preview for the requested page is not available.";

        public string DocumentUri { get; private set; }

        public int PageNumber { get; private set; }

        public DocumentPagePreviewNotAvailableException(string documentUri, int pageNumber)
            : base(string.Format(PAGE_PREVIEW_NOT_AVAILABLE, documentUri, pageNumber))
        {
            this.DocumentUri = documentUri;
            this.PageNumber = pageNumber;
        }
    }

    public class DocumentPreviewNotAvailableException : Exception
    {
        /// <summary>
        /// {0} takes the URI, so "a.pdf" gives "[a.pdf] Preview for the requested document is not
        /// available."
        /// </summary>
        private const string DOCUMENT_PREVIEW_NOT_AVAILABLE = "[{0}] Preview for the requested document is not available.";

        public string DocumentUri { get; private set; }

        public DocumentPreviewNotAvailableException(string documentUri)
            : base(string.Format(DOCUMENT_PREVIEW_NOT_AVAILABLE, documentUri))
        {
            this.DocumentUri = documentUri;
        }
    }
}
