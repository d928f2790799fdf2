using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// Repository for the document property filter settings.
    /// </summary>
    public interface IFilterSettingsRepository : IRepository<FilterSetting>
    {
    }
}
