/*
 * Resolves the current web user's display name from the HTTP context and looks up the matching
 * user id in the research notebook repository.
 */
using System;
using System.Web;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    internal class FoundationUserProfileProvider : IUserProfileProvider
    {
        private readonly IResearchNotebookRepository m_ResearchNotebookRepository;
        public FoundationUserProfileProvider(IResearchNotebookRepository researchNotebookRepository)
        {
            m_ResearchNotebookRepository = researchNotebookRepository;
        }

        public Guid GetUserId()
        {
            return m_ResearchNotebookRepository.GetUserId(GetUserDisplayName());
        }

        public string GetUserDisplayName()
        {
            // Outside a web request there is no context, so an empty name is returned and
            // GetUserId passes that empty name to the repository.
            if (HttpContext.Current == null)
            {
                return String.Empty;
            } 
            return HttpContext.Current.User.Identity.Name;
        }
    }
}
