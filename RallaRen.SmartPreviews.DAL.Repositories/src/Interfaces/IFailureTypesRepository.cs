using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// Repository for the failure types.
    /// </summary>
    public interface IFailureTypesRepository : IRepository<FailureType>
    {
    }
}
