using System;

namespace RallaRen.Library.ImportRules.Exceptions
{
    /// <summary>
    /// A document gets no preview because of the import rules (no rule matches, or it is excluded).
    /// </summary>
    [Serializable]
    public class ImportRuleException : ApplicationException
    {
        public ImportRuleException(string message) : base(message)
        {
        }
    }
}
