using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// Repository for the alternate URL mappings.
    /// </summary>
    public interface IAlternateMappingRepository : IRepository<AlternateMapping>
    {
    }
}
