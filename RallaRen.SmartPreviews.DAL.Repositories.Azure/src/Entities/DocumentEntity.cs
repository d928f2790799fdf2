using System;
using Azure;
using Azure.Data.Tables;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Entities
{
    /// <summary>
    /// Table record for one document. The row is found by PartitionKey plus RowKey, so both must be
    /// set before an insert or upsert.
    /// </summary>
    internal class DocumentEntity : ITableEntity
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
        /// Store: file name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Store: Page count.
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>
        /// Store: Is Root Document
        /// </summary>
        public bool IsRootDocument { get; set; }

        /// <summary>
        /// Store: Document Stemmer, kept as its number's text
        /// </summary>
        public string DocumentStemmer { get; set; }

        /// <summary>
        /// Document Id
        /// </summary>
        public int DocumentId { get; set; }
    }
}
