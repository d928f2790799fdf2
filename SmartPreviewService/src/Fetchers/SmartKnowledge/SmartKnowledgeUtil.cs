using System;
using System.Linq;

namespace SmartPreviewService.Fetchers.SmartKnowledge
{
    public static class SmartKnowledgeUtil
    {
        private const string OfflineAccessScope = "offline_access";

        /// <summary>
        /// The scope parameter of an Azure AD token request: the configured scopes (separated by
        /// spaces, ',' or ';') joined by spaces, with offline_access so that a refresh token comes back.
        /// </summary>
        public static string GetScopes(string scope)
        {
            var scopes = (scope ?? string.Empty).Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!scopes.Contains(OfflineAccessScope, StringComparer.OrdinalIgnoreCase))
            {
                scopes.Add(OfflineAccessScope);
            }
            return string.Join(" ", scopes);
        }
    }
}
