namespace LongitudeSearch.LuceneCommon
{
    /// <summary>
    /// The fields of a preview's full-text index: one Lucene document per page of the root
    /// document and of each attachment.
    /// </summary>
    public static class LuceneIndexFieldNames
    {
        /// <summary>What the Lucene document stands for (<see cref="LuceneIndexItemTypes"/>).</summary>
        public const string ItemType = "ItemType";
        /// <summary>The document index: 1 is the root document, 2 and up its attachments.</summary>
        public const string DocumentId = "DocumentId";
        /// <summary>The 1-based page number.</summary>
        public const string PageNumber = "PageNumber";
        /// <summary>The page's text, analyzed for search.</summary>
        public const string PlainText = "PlainText";
    }

    public enum LuceneIndexItemTypes
    {
        Document = 0,
        DocumentPage = 1
    }

    /// <summary>The stemmer a document's text was indexed with (stored as a byte).</summary>
    public enum Stemmer : byte
    {
        None = 0,
        English = 1
    }
}
