using System.Collections.Generic;

namespace RallaRen.Library.PreviewStorageDAL.Business
{
    /// <summary>
    /// What a preview storage keeps for one source document: its full-text catalog (a Lucene
    /// index) and the document with its attachments, each with pages, resources and metadata.
    /// </summary>
    public class DocumentContainer
    {
        public int DocumentContainerId { get; set; }
        public string DocumentUri { get; set; }
        public byte[] DocumentFullTextCatalog { get; set; }
        public List<Document> Documents { get; set; }
    }

    /// <summary>
    /// The root document (IsRootDocument) or one attachment; LuceneDocumentId is its number in the
    /// container's catalog.
    /// </summary>
    public class Document
    {
        public int DocumentContainerId { get; set; }
        public int DocumentId { get; set; }
        public int LuceneDocumentId { get; set; }
        public string FileName { get; set; }
        public int PageCount { get; set; }
        public bool IsRootDocument { get; set; }
        public byte DocumentStemmer { get; set; }
        public List<DocumentPage> Pages { get; set; }
        public List<Resource> Resources { get; set; }
        public List<DocumentMetadata> Metadata { get; set; }
    }

    public class DocumentPage
    {
        public int DocumentId { get; set; }
        public int PageNumber { get; set; }
        public byte[] PageXml { get; set; }
        public List<Resource> Resources { get; set; }
    }

    public class DocumentMetadata
    {
        public int Id { get; set; }
        public int DocumentId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
