using System;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A row of the processed documents table. DocumentStatus holds a <see cref="Entities.DocumentStatus"/>
    /// value as a number; PreviewId is the document container in the preview database ContentSourceId.
    /// </summary>
    public class ProcessedDocument : BaseEntity
    {
        public int ProcessedDocumentId { get; set; }
        public string DocumentUri { get; set; }
        public int? ContentSourceId { get; set; }
        public int? PreviewId { get; set; }
        public byte[] Hash { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public short DocumentStatus { get; set; }
    }

    /// <summary>
    /// Identifies a stored preview: the preview database and the document container in it.
    /// </summary>
    public class PreviewKey
    {
        public int PreviewDatabaseId { get; set; }
        public int DocumentContainerId { get; set; }
    }
}
