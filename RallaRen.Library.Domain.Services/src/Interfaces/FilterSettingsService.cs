/*
 * Returns the stored filter settings by calling the repository's GetAll. The result is typed as a
 * sequence and is not copied.
 */
using System.Collections;
using System.Collections.Generic;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public class FilterSettingsService : IFilterSettingsService
    {
        private readonly IFilterSettingsRepository m_FilterSettingsRepository;

        public FilterSettingsService(IFilterSettingsRepository filterSettingsRepository)
        {
            m_FilterSettingsRepository = filterSettingsRepository;
        }

        public IEnumerable<FilterSetting> GetFilterSettings()
        {
            return m_FilterSettingsRepository.GetAll();
        }
    }
}
