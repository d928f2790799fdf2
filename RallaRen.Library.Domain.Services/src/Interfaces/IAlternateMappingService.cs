/*
 * Contract for reading all alternate mappings and for saving a list of them.
 */
using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IAlternateMappingService
    {
        List<AlternateMapping> GetAll();

        void Save(List<AlternateMapping> rules);
    }
}
