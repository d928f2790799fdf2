/*
 * Plain data for the research notebook: a page a user keeps, with the document and page number it
 * refers to, its tags, order and preview image, and a tag paired with its reference count. No type
 * here checks or derives any value.
 */
using System;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A page a user keeps in the research notebook.
    /// </summary>
    public class NotebookPage : BaseEntity
    {
        public Guid UserID { get; set; }
        public int ProcessedDocumentId { get; set; }
        public int LuceneDocumentid { get; set; }
        public int PageNumber { get; set; }
        public int SnippetDocumentId { get; set; }
        public DateTime Created { get; set; }
        public string DocumentUri { get; set; }
        public string DocumentTitle { get; set; }
        public NotebookPagePreview Preview { get; set; }
        public string SnippetDocumentUri { get; set; }
        public string Tags { get; set; }
        public int Order { get; set; }
    }

    /// <summary>
    /// The stored preview image of a notebook page.
    /// </summary>
    public class NotebookPagePreview
    {
        /// <summary>
        /// The array is stored as given, not copied, so later changes the caller makes to it show
        /// through Data.
        /// </summary>
        public NotebookPagePreview(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class ResearchNotebookTagInfo
    {
        public string Tag { get; set; }
        public int RefCount { get; set; }
    }
}
