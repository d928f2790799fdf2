/*
 * Passes alternate mappings between callers and the repository given to the constructor. GetAll
 * returns the repository's list unchanged, and Save writes a list one mapping at a time.
 */
namespace RallaRen.Library.Domain.Services
{
    using RallaRen.Library.DAL.Repositories.Interfaces;
    using System.Collections.Generic;
    using RallaRen.Library.Entities;
    using RallaRen.Library.Domain.Services.Interfaces;

    public class AlternateMappingService : IAlternateMappingService
    {
        private IAlternateMappingRepository m_AlternateMappingReporitory;

        public AlternateMappingService(IAlternateMappingRepository alternateMappingReporitory)
        {
            this.m_AlternateMappingReporitory = alternateMappingReporitory;
        }

        public List<AlternateMapping> GetAll()
        {
            return this.m_AlternateMappingReporitory.GetAll();
        }

        /// <summary>
        /// Each mapping goes to the repository in its own call. If one call throws, the calls for
        /// earlier mappings have already been made and later mappings are not attempted.
        /// </summary>
        public void Save(List<AlternateMapping> alternateMappings)
        {
            foreach (var alternateMap in alternateMappings)
            {
                this.m_AlternateMappingReporitory.Save(alternateMap);
            }
        }
    }
}
