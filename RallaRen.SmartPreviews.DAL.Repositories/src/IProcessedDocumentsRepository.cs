/*
 * Declares the processed-document record lifecycle: deciding from URL, hash, modification time and
 * content source whether to process a document, inserting one to get a preview key, fetching by
 * URL or id string, and deletion.
 */
using System;
using System.Collections.Generic;

using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IProcessedDocumentsRepository
    {
        DocumentResult CheckIfDocumentShouldBeProcessed(string strDocumentURL, byte[] hash, DateTime modifiedTime, string contentSourceName);
        ProcessedDocument GetProcessedDocument(string documentUrl);
        List<ProcessedDocument> GetProcessedDocumentsById(string xmlIds);
        PreviewKey InsertProcessedDocument(ProcessedDocument processedDocument);
        void DeleteProcessedDocument(int processedDocumentId);

        int MarkPreviewAsDeleted(string url, byte[] hash);

        void CleanUpAfterDeleting(string xml);
    }
}
