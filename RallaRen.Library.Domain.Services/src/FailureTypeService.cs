/*
 * Returns the list of failure types held by the repository. Each call reads it again, because this
 * service keeps no copy.
 */
namespace RallaRen.Library.Domain.Services
{
    using System.Collections.Generic;

    using RallaRen.Library.Domain.Services.Interfaces;
    using RallaRen.Library.Entities;
    using RallaRen.Library.DAL.Repositories.Interfaces;


    public class FailureTypeService : IFailureTypeService
    {
        private readonly IFailureTypesRepository m_FailureTypesRepository;

        public FailureTypeService(IFailureTypesRepository failureTypesRepository)
        {
            m_FailureTypesRepository = failureTypesRepository;
        }

        public List<FailureType> GetAll()
        {
            return this.m_FailureTypesRepository.GetAll();
        }
    }
}
