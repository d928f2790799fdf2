/*
 * Holds a concept with its processed document id and its download and preview counts;
 * KeyConceptDocumentUrl pairs such a concept with a URL.
 */
namespace RallaRen.Library.Entities
{
    public class KeyConcept : BaseEntity
    {
        public int ProcessedDocumentId { get; set; }
        public string Concept { get; set; }
        public int DownloadCount { get; set; }
        public int PreviewCount { get; set; }
        public int ZaltatecRank { get; set; }
    }

    public class KeyConceptDocumentUrl
    {
        public KeyConcept KeyConcept { get; set; }
        public string Url { get; set; }
    }
}
