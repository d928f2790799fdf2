/*
 * Thin domain layer over the processed-documents repository. Each method passes its arguments
 * through and returns the repository's result unchanged, with no caching or validation here.
 */
using System.Collections.Generic;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using System;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.Domain.Services
{
    public class DocumentService : IDocumentService
    {
        private readonly IProcessedDocumentsRepository m_ProcessedDocumentsRepository;

        public DocumentService(IProcessedDocumentsRepository processedDocumentsRepository)
        {
            m_ProcessedDocumentsRepository = processedDocumentsRepository;
        }

        /// <summary>
        /// The decision is made entirely by the repository from the URL, content hash, modified
        /// time and content source name.
        /// </summary>
        public DocumentResult CheckIfDocumentShouldBeProcessed(string documentUrl, byte[] hash, DateTime modifiedTime, string contentSourceName)
        {
            return m_ProcessedDocumentsRepository.CheckIfDocumentShouldBeProcessed(documentUrl, hash, modifiedTime, contentSourceName);
        }

        public ProcessedDocument GetProcessedDocument(string documentUrl)
        {
            return m_ProcessedDocumentsRepository.GetProcessedDocument(documentUrl);
        }

        /// <summary>
        /// xmlIds is an XML string. DeletePreviewService passes a ROOT element with ID children
        /// that carry URL attributes.
        /// </summary>
        public List<ProcessedDocument> GetProcessedDocumentsById(string xmlIds)
        {
            return m_ProcessedDocumentsRepository.GetProcessedDocumentsById(xmlIds);
        }
    }
}
