/*
 * Contract for getting a workflow RuleSet from the information that describes it.
 */
using RallaRen.Library.Entities;
using System.Workflow.Activities.Rules;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IExternalRuleSetService
    {
        RuleSet GetRuleSet(RuleSetInfo ruleSetInfo);
    }
}
