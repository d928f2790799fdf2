/*
 * Serves key concept data by forwarding each request to the key concepts repository. Results are
 * returned as the repository gives them, and nothing is kept between calls.
 */
namespace RallaRen.Library.Domain.Services
{
    using RallaRen.Library.DAL.Repositories.Interfaces;
    using System.Collections.Generic;
    using RallaRen.Library.Entities;
    using RallaRen.Library.Domain.Services.Interfaces;

    public class KeyConceptsService : IKeyConceptsService
    {
        private IKeyConceptsRepository m_KeyConceptsRepository;

        public KeyConceptsService(IKeyConceptsRepository keyConceptsRepository)
        {
            m_KeyConceptsRepository = keyConceptsRepository;
        }

        public List<int> GetProcessedDocumentIds()
        {
            // The result comes from the repository's GetLinkPageStatEndIds method.
            return m_KeyConceptsRepository.GetLinkPageStatEndIds();
        }

        public List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId, int endProcessedDocumentId)
        {
            return this.m_KeyConceptsRepository.GetKeyConceptDocumentUrls(startProcessedDocumentId, endProcessedDocumentId);
        }

        /// <summary>
        /// Passes null as the end ID, so how the range ends is decided by the repository.
        /// </summary>
        public List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId)
        {
            return this.m_KeyConceptsRepository.GetKeyConceptDocumentUrls(startProcessedDocumentId, null);
        }
    }
}
