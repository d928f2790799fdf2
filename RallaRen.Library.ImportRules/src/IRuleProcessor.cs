using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.Library.ImportRules
{
    /// <summary>
    /// Picks the import rule that applies to a document.
    /// </summary>
    public interface IRuleProcessor
    {
        /// <summary>
        /// The first active rule, in Order, that matches the URL and the document's properties;
        /// null when none does.
        /// </summary>
        Rule GetRule(string url, IDictionary<string, object> properties);

        /// <summary>
        /// Like GetRule; previewErrorIssue tells why the document gets no preview (no rule, or an
        /// excluding rule) and is empty otherwise.
        /// </summary>
        Rule ApplyRules(string url, IDictionary<string, object> properties, out string previewErrorIssue);
    }
}
