/*
 * Minimal IStoredDocument holding only a document URL, set by the constructor and replaceable
 * later; unlike Document, it applies no null or empty check.
 */
namespace RallaRen.Longitude
{
    /// <summary>
    /// A document ProcessedDocument by ContentIngestor.NET
    /// </summary>
    public class StoredDocument : IStoredDocument
    {
        private string documentUrl;

        public string DocumentUrl
        {
            get { return documentUrl; }
            set { documentUrl = value; }
        }

        public StoredDocument(string documentUrl)
        {
            this.documentUrl = documentUrl;
        }
    }
}
