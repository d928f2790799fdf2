// Stand-in for the rule classes of System.Workflow.Activities.Rules (.NET Framework's Workflow
// Foundation 3, which Mono lacks): a rule set as WorkflowMarkupSerializer reads it from a stored
// <RuleSet> definition, each rule with its CodeDom condition and actions. The code only loads and holds
// rule sets; nothing in it validates or executes one, so neither is here.
using System.CodeDom;
using System.Collections.Generic;

namespace System.Workflow.Activities.Rules
{
    public enum RuleChainingBehavior
    {
        None,
        UpdateOnly,
        Full
    }

    public enum RuleReevaluationBehavior
    {
        Never,
        Always
    }

    public class RuleSet
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public RuleChainingBehavior ChainingBehavior { get; set; }
        public ICollection<Rule> Rules { get; } = new List<Rule>();
    }

    public class Rule
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Priority { get; set; }
        public RuleReevaluationBehavior ReevaluationBehavior { get; set; }
        public bool Active { get; set; } = true;
        public RuleCondition Condition { get; set; }
        public IList<RuleAction> ThenActions { get; } = new List<RuleAction>();
        public IList<RuleAction> ElseActions { get; } = new List<RuleAction>();
    }

    public abstract class RuleCondition
    {
        public string Name { get; set; }
    }

    public class RuleExpressionCondition : RuleCondition
    {
        public CodeExpression Expression { get; set; }
    }

    public abstract class RuleAction
    {
    }

    /// <summary>A statement (an assignment, a method call) run when the rule fires.</summary>
    public class RuleStatementAction : RuleAction
    {
        public CodeStatement CodeDomStatement { get; set; }
    }

    /// <summary>"Halt": stops the rule set.</summary>
    public class RuleHaltAction : RuleAction
    {
    }

    /// <summary>"Update(path)": tells the chaining that the member at Path changed.</summary>
    public class RuleUpdateAction : RuleAction
    {
        public string Path { get; set; }
    }
}
