using System.Collections.Generic;

namespace RallaRen.PreviewConsumption.Common
{
    /// <summary>The hits of one search term in a document, per page.</summary>
    public class HitmapItem
    {
        public HitmapItem(string searchTerm, Dictionary<string, Dictionary<string, string>> hits)
        {
            this.searchTerm = searchTerm;
            this.hits = hits;
        }

        public string searchTerm { get; set; }
        public Dictionary<string, Dictionary<string, string>> hits { get; set; }
    }

    /// <summary>A bookmarks section (table of contents, figures, tables) of a document.</summary>
    public class BookmarksSection
    {
        public string Name { get; set; }
        public List<BookmarksEntry> Entries { get; set; }
    }

    public class BookmarksEntry
    {
        public string Label { get; set; }
        public string Description { get; set; }
        public int Page { get; set; }
    }
}

namespace RallaRen.PreviewConsumption.Common
{
    /// <summary>What the viewer shows first of a document: its name, start document and page, page count, attachments and bookmarks.</summary>
    public class DocumentProfile
    {
        public DocumentProfile(string documentName, int startDocIndex, int startPageNumber, int pageCount,
            System.Collections.Generic.Dictionary<string, string>[] attachmentList, BookmarksSection[] bookmarks)
        {
            DocumentName = documentName;
            StartDocIndex = startDocIndex;
            StartPageNumber = startPageNumber;
            PageCount = pageCount;
            AttachmentList = attachmentList;
            Bookmarks = bookmarks;
        }

        public string DocumentName { get; set; }
        public int StartDocIndex { get; set; }
        public int StartPageNumber { get; set; }
        public int PageCount { get; set; }
        public System.Collections.Generic.Dictionary<string, string>[] AttachmentList { get; set; }
        public BookmarksSection[] Bookmarks { get; set; }
    }

    /// <summary>The JSON error answer of the viewer services; the error is logged first.</summary>
    public static class JSONError
    {
        public static string Get(string message, System.Exception exception, System.Action<object, System.Exception> log)
        {
            log?.Invoke(message, exception);
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { error = message, details = exception.Message });
        }
    }
}
