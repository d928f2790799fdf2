/*
 * Contract for reading all filter settings as a sequence.
 */
using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IFilterSettingsService
    {
        IEnumerable<FilterSetting> GetFilterSettings();
    }
}
