/*
 * Resolves the current user: the "UserId" entry of ServiceContext.Current is used as the display
 * name, and GetUserId asks the notebook repository for the Guid that matches that name.
 */
using System;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;
using SmartPreview.Common.Contracts;

namespace SmartPreviewService.Managers
{
    public class UserProfilesManager : IUserProfileProvider
    {
        private const string USERIDENTIFIER = @"UserId";
        private readonly IResearchNotebookRepository _researchNotebookRepository;

        public UserProfilesManager(IResearchNotebookRepository researchNotebookRepository)
        {
            this._researchNotebookRepository = researchNotebookRepository;
        }

        public string GetUserDisplayName()
        {
            var userName = ServiceContext.Current[USERIDENTIFIER].ToString();
            // An empty value is treated as a missing user and raises "Invalid context".
            if (!string.IsNullOrEmpty(userName))
                return userName;
            throw new Exception("Invalid context");
        }

        public Guid GetUserId()
        {
            return _researchNotebookRepository.GetUserId(GetUserDisplayName());
        }
    }
}
