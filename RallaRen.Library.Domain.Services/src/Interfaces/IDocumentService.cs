/*
 * Contract for deciding whether a document needs processing and for fetching processed-document
 * records by URL or by an XML ID list.
 */
using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using System;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IDocumentService
    {
        DocumentResult CheckIfDocumentShouldBeProcessed(string documentURL, byte[] hash, DateTime modifiedTime,  string contentSourceName);

        List<ProcessedDocument> GetProcessedDocumentsById(string xmlIds);

        ProcessedDocument GetProcessedDocument(string documentUrl);
    }
}
