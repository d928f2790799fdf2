/*
 * Serializable types for research-notebook entries. NotebookPageKeyData locates a page by document
 * URI, LuceneDocumentId and page number, plus a snippet document id. NotebookPageData adds the
 * creation time, preview bytes, the snippet's URI and a sort order.
 */
using System;

namespace RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook
{
    /// <summary>Identifies a page (or a snippet of it) in a user's research notebook.</summary>
    [Serializable]
    public class NotebookPageKeyData
    {
        public string DocumentUri { get; set; }
        public int LuceneDocumentId { get; set; }
        public int PageNumber { get; set; }
        public string DocumentTitle { get; set; }
        public int SnippetDocumentId { get; set; }
    }

    [Serializable]
    public class NotebookPageData
    {
        public NotebookPageKeyData ID { get; set; }
        public DateTime Created { get; set; }
        public NotebookPagePreviewData PreviewData { get; set; }
        public string SnippetDocumentUri { get; set; }
        public int Order { get; set; }
    }

    [Serializable]
    public class NotebookPagePreviewData
    {
        public byte[] Data { get; set; }
    }
}
