/*
 * Contract for getting the user profiles database description.
 */
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IFarmDatabasesService
    {
        PreviewDatabase GetUserProfilesDatabase();
    }
}
