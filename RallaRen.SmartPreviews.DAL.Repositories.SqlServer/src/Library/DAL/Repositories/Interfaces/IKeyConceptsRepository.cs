using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// Reposiory interface for interacting with database
    /// </summary>
    public interface IKeyConceptsRepository : IRepository<KeyConcept>
    {
        /// <summary>
        /// Gets processed link page statistics EndProcessedPositions
        /// </summary>
        List<int> GetLinkPageStatEndIds();

        /// <summary>
        /// Gets list of processed documents
        /// </summary>
        List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId, int? endProcessedDocumentId);
    }
}
