/*
 * Reads, saves and deletes import rules through the rules repository. Each rule must pass its own
 * Validate check before it is saved.
 */
namespace RallaRen.Library.Domain.Services
{
    using RallaRen.Library.DAL.Repositories.Interfaces;
    using System.Collections.Generic;
    using System.Text;
    using RallaRen.Library.Entities;
    using RallaRen.Library.Domain.Services.Interfaces;
    using RallaRen.SmartPreviews.DAL.Repositories;

    public class ImportRuleService : IImportRuleService
    {
        private readonly IRulesRepository m_RulesRepository;

        
        public ImportRuleService(IRulesRepository rulesRepository)
        {
            this.m_RulesRepository = rulesRepository;
        }

        public List<Rule> GetAll()
        {
            return this.m_RulesRepository.GetAll();
        }

        /// <summary>
        /// An invalid rule throws EntityValidationException carrying the rule's validation message,
        /// and the repository is not called.
        /// </summary>
        public void Save(Rule rule)
        {
            string message;
            if (!rule.Validate(out message))
            {
                throw new EntityValidationException("Incorrect rule: " + message);
            }
            
            this.m_RulesRepository.Save(rule);
        }

        /// <summary>
        /// All rules are validated before any is saved. If any rule fails, one exception lists
        /// every failure message, one per line, and nothing is saved. Only after that is each rule
        /// saved in its own repository call.
        /// </summary>
        public void Save(List<Rule> rules)
        {   
            // validate all rules
            var errors = new StringBuilder();

            foreach (var rule in rules)
            {
                string message;
                if (!rule.Validate(out message))
                {
                    errors.AppendLine(message);
                }
            }

            if (errors.Length > 0)
            {
                throw new EntityValidationException("Incorrect rule: " + errors);
            }

            // saving rules
            foreach (var rule in rules)
            {
                this.m_RulesRepository.Save(rule);
            }

        }

        /// <summary>
        /// Deletion skips validation and passes the rule to the repository as given.
        /// </summary>
        public void Delete(Rule rule)
        {
            this.m_RulesRepository.Delete(rule);
        }
    }
}
