/*
 * Keeps one status per document URI, with letter case ignored, as results are added, and answers
 * whether a URI was seen and what its status is.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface
{
    /// <summary>What the preview store knows of a set of documents, keyed by document URI.</summary>
    public class DocumentsInformationQueryResult
    {
        private readonly Dictionary<string, DocumentStatus> m_Statuses =
            new Dictionary<string, DocumentStatus>(StringComparer.OrdinalIgnoreCase);

        public void AddKeyConcept(string documentUri, string concept, int conceptRank, int identifierRank,
            int processedDocumentId, DocumentStatus status)
        {
            // A second add for the same URI, in any letter case, replaces the status stored
            // before.
            m_Statuses[documentUri] = status;
        }

        public bool DocumentExists(string documentUri)
        {
            return m_Statuses.ContainsKey(documentUri);
        }

        public DocumentStatus GetDocumentStatus(string documentUri)
        {
            // The indexer throws KeyNotFoundException for a URI never added, so callers check
            // DocumentExists first.
            return m_Statuses[documentUri];
        }
    }
}
