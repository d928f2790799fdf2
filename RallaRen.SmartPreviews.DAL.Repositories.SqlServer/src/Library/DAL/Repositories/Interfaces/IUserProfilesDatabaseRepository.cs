using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
	/// Repository for User Profile Database
	/// </summary>
	public interface IUserProfilesDatabaseRepository: IRepository<PreviewDatabase>
	{
        /// <summary>
        /// Gets UserProfilesDatabase
        /// </summary>
        /// <returns>Retrieved XLDatabase</returns>
        PreviewDatabase GetUserProfilesDatabase();
	}
}
