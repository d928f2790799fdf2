/*
 * Holds one row of processed-document data that outside code can read but not change: ids, URI,
 * modification time and failure details. The ids are nullable for rows that lack them.
 */
using System;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    public class ProcessedDocumentDbRecord : BaseEntity
    {
        public ProcessedDocumentDbRecord(int? documentId, string documentUri, int? previewId, int? contentSourceId,
            DateTime lastModified, byte failureType, string failureMessage)
        {
            DocumentId = documentId;
            DocumentUri = documentUri;
            PreviewId = previewId;
            ContentSourceId = contentSourceId;
            LastModified = lastModified;
            FailureType = failureType;
            FailureMessage = failureMessage;
        }

        public int? DocumentId { get; private set; }
        public string DocumentUri { get; private set; }
        public int? PreviewId { get; private set; }
        public int? ContentSourceId { get; private set; }
        public DateTime LastModified { get; private set; }
        public byte FailureType { get; private set; }
        public string FailureMessage { get; private set; }

        /// <summary>
        /// Converts the stored FailureType byte with Enum.ToObject, which does not check that the
        /// value is defined. An unknown byte yields an unnamed ProcessedFileStatus value rather
        /// than an error.
        /// </summary>
        public ProcessedFileStatus GetStatus()
        {
            return (ProcessedFileStatus) Enum.ToObject(typeof(ProcessedFileStatus), FailureType);
        }
    }
}
