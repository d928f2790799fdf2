using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// Repository for external rule sets
    /// </summary>
    public interface IExternalRuleSetRepository : IRepository<RuleSetData>
    {
        /// <summary>
        /// Gets rule set data
        /// </summary>
        /// <param name="ruleSetInfo">Rule set info</param>
        /// <returns>Rule set data</returns>
        RuleSetData GetRuleSetData(RuleSetInfo ruleSetInfo);
    }
}
