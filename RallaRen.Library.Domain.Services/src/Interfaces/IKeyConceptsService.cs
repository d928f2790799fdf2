/*
 * Contract for getting processed-document IDs and key concept document URLs, either between two
 * processed-document IDs or from a start ID onward.
 */
using RallaRen.Library.Entities;
using System.Collections.Generic;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IKeyConceptsService
    {
        List<int> GetProcessedDocumentIds();

        List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId, int endProcessedDocumentId);

        List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId);
    }
}
