namespace RallaRen.Library.Domain.Services
{
    using RallaRen.Library.Domain.Services.Interfaces;
    using RallaRen.Library.Entities;
    using System.Workflow.Runtime.Hosting;

    using System.Workflow.Activities.Rules;

    using log4net;

    using RallaRen.Library.DAL.Repositories.Interfaces;

    /// <summary>
    /// Acts as a Windows Workflow runtime service that supplies rule sets. Each rule set is loaded
    /// from the external rule set repository on demand.
    /// </summary>
    public class ExternalRuleSetService : WorkflowRuntimeService, IExternalRuleSetService
    {
        private readonly IExternalRuleSetRepository m_ExternalRulesRepository;

        public ExternalRuleSetService(IExternalRuleSetRepository externalRulesRepository)
        {
            m_ExternalRulesRepository = externalRulesRepository;
        }

        /// <summary>
        /// Returns the RuleSet property of the repository's data for the given info. Nothing is
        /// cached, so every call reaches the repository.
        /// </summary>
        public RuleSet GetRuleSet(RuleSetInfo ruleSetInfo)
        {
            return m_ExternalRulesRepository.GetRuleSetData(ruleSetInfo).RuleSet;
        }
    }
}
