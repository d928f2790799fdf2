using System;
using RallaRen.Library.Domain.Services.Interfaces;

namespace RallaRen.Library.ImportRules
{
    /// <summary>
    /// Checks that the database the import rules come from can be reached, through the rule
    /// service of the last RuleProcessor created.
    /// </summary>
    public static class RuleAction
    {
        internal static IImportRuleService ImportRuleService { get; set; }

        /// <summary>
        /// Throws when the rules cannot be read.
        /// </summary>
        public static void CheckDatabaseConnection()
        {
            if (ImportRuleService == null)
            {
                throw new InvalidOperationException("No rule processor has been created.");
            }

            ImportRuleService.GetAll();
        }
    }
}
