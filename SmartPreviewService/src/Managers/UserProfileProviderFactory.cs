/*
 * Supplies user profile providers: Unity injects the research notebook repository once, and each
 * call builds a new UserProfilesManager around that same repository.
 */
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;
using Unity;

namespace SmartPreviewService.Managers
{
    public class UserProfileProviderFactory : IUserProfileProviderFactory
    {
        private readonly IResearchNotebookRepository _researchNotebookRepository;

        /// <summary>
        /// Tells Unity to use this constructor when it resolves the factory.
        /// </summary>
        [InjectionConstructor]
        public UserProfileProviderFactory(IResearchNotebookRepository researchNotebookRepository)
        {
            _researchNotebookRepository = researchNotebookRepository;
        }

        public IUserProfileProvider GetCurrentUserProfileProvider()
        {
            return new UserProfilesManager(_researchNotebookRepository);
        }
    }
}
