/*
 * Contract for listing, validating before save, saving singly or in bulk, and deleting import
 * rules.
 */
namespace RallaRen.Library.Domain.Services.Interfaces
{
    using RallaRen.Library.Entities;
    using System.Collections.Generic;

    public interface IImportRuleService
    {
        List<Rule> GetAll();

        void Save(Rule rule);

        void Save(List<Rule> rules);

        void Delete(Rule rule);
    }
}
