using System;
using Azure;
using Azure.Data.Tables;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Entities
{
    /// <summary>
    /// Table record for a processed document, keyed by PartitionKey plus RowKey. Nullable
    /// properties may be missing on stored rows and read back as null.
    /// </summary>
    internal class ProcessedDocumentEntity : ITableEntity
    {
        /// <summary>
        /// Corresponds to the ProcessedDocument unique Id
        /// </summary>
        public string PartitionKey { get; set; }

        /// <summary>
        /// Corresponds to the Document Id
        /// </summary>
        public string RowKey { get; set; }

        /// <summary>
        /// The timestamp of the entity
        /// </summary>
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// Entity etag: required to protect against optimistic concurrency
        /// </summary>
        public ETag ETag { get; set; }

        /// <summary>
        /// Store: hash data.
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Store: last modified time
        /// </summary>
        public DateTime? LastModifiedTime { get; set; }

        /// <summary>
        /// Store: preview id
        /// </summary>
        public int? PreviewId { get; set; }

        /// <summary>
        /// Store: Document uri
        /// </summary>
        public string DocumentUri { get; set; }

        /// <summary>
        /// Store: Content source id
        /// </summary>
        public int? ContentSourceId { get; set; }

        /// <summary>
        /// Store: Document status
        /// </summary>
        public int DocumentStatus { get; set; }
    }
}
