/*
 * Converts a processed-document record between the repository entity and this class. The
 * constructor copies each field from the entity and casts its numeric status to DocumentStatus.
 * ToEntity copies the fields back and casts the status to short.
 */
using System;
using RallaRen.Library.Entities;

namespace RallaRen.Library.ConfigurationStorageDAL.Business
{
    /// <summary>
    /// A processed document record with its status as a <see cref="Entities.DocumentStatus"/>;
    /// ToEntity gives the repository's form.
    /// </summary>
    public class ProcessedDocument
    {
        public ProcessedDocument()
        {
        }

        public ProcessedDocument(Entities.ProcessedDocument entity)
        {
            ProcessedDocumentId = entity.ProcessedDocumentId;
            DocumentUri = entity.DocumentUri;
            ContentSourceId = entity.ContentSourceId;
            PreviewId = entity.PreviewId;
            // Both objects point to the same Hash array, so changing its bytes through one changes
            // the other.
            Hash = entity.Hash;
            LastModifiedTime = entity.LastModifiedTime;
            // The cast does not check the number against DocumentStatus's defined values, so an
            // undefined status is carried over unchanged and goes back out through ToEntity.
            DocumentStatus = (DocumentStatus)entity.DocumentStatus;
        }

        public int ProcessedDocumentId { get; set; }
        public string DocumentUri { get; set; }
        public int? ContentSourceId { get; set; }
        public int? PreviewId { get; set; }
        public byte[] Hash { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public DocumentStatus DocumentStatus { get; set; }

        public Entities.ProcessedDocument ToEntity()
        {
            return new Entities.ProcessedDocument
            {
                ProcessedDocumentId = ProcessedDocumentId,
                DocumentUri = DocumentUri,
                ContentSourceId = ContentSourceId,
                PreviewId = PreviewId,
                Hash = Hash,
                LastModifiedTime = LastModifiedTime,
                DocumentStatus = (short)DocumentStatus
            };
        }
    }
}
