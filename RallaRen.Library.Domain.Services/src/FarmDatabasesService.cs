using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services
{
    /// <summary>
    /// Gives the user profiles database description, as a PreviewDatabase, by asking its
    /// repository. Each call reads it again with no caching.
    /// </summary>
    public class FarmDatabasesService : IFarmDatabasesService
    {
        private readonly IUserProfilesDatabaseRepository m_UserProfilesDatabaseRepository;

        
        public FarmDatabasesService(IUserProfilesDatabaseRepository userProfilesDatabaseRepository)
        {
            m_UserProfilesDatabaseRepository = userProfilesDatabaseRepository;
        }

        public PreviewDatabase GetUserProfilesDatabase()
        {
            return m_UserProfilesDatabaseRepository.GetUserProfilesDatabase();
        }
    }
}
