/*
 * Parses a URL-encoded, ampersand-separated key=value string into OAuth connection settings.
 * ParseState is an instance method, but it fills and returns a new State and leaves the receiver
 * unchanged.
 */
using System;
using System.Web;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers.Authentication
{
    public class State
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUrl { get; set; }
        public string Domain { get; set; }
        public string Resource { get; set; }
        public string TokensUrl { get; set; }
        public string TenantId { get; set; }
        public string Scope { get; set; }

        public State ParseState(string stateParam)
        {
            // The whole string is decoded before splitting, so an encoded '&' inside a value
            // becomes a separator. For example, "clientId=a%26b" becomes "clientId=a&b"; the item
            // "b" has no '=' and throws.
            stateParam = HttpUtility.UrlDecode(stateParam);

            State state = new State();
            var stateItems = stateParam.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var stateItem in stateItems)
            {
                // Empty items from repeated or trailing '&' are dropped by RemoveEmptyEntries, but
                // any other item without '=' aborts the whole parse.
                if (!stateItem.Contains("="))
                    throw new Exception("Invalid state");
                // Splitting at the first '=' lets values contain '='. For example, "scope=a=b"
                // gives the key "scope" and the value "a=b". Unknown keys are ignored, and a
                // repeated key keeps its last value.
                var key = stateItem.Substring(0, stateItem.IndexOf('='));

                var value = stateItem.Substring(stateItem.IndexOf('=') + 1);

                if (String.Compare(key, "clientid", StringComparison.OrdinalIgnoreCase) == 0)
                    state.ClientId = value;

                if (String.Compare(key, "clientsecret", StringComparison.OrdinalIgnoreCase) == 0)
                    state.ClientSecret = value.Replace(' ', '+');

                if (String.Compare(key, "redirecturl", StringComparison.OrdinalIgnoreCase) == 0)
                    state.RedirectUrl = value;

                if (String.Compare(key, "resource", StringComparison.OrdinalIgnoreCase) == 0)
                    state.Resource = value;

                if (String.Compare(key, "domain", StringComparison.OrdinalIgnoreCase) == 0)
                    state.Domain = value;

                if (String.Compare(key, "tokensUrl", StringComparison.OrdinalIgnoreCase) == 0)
                    state.TokensUrl = value.Trim().TrimEnd('/');

                if (String.Compare(key, "tenantid", StringComparison.OrdinalIgnoreCase) == 0)
                    state.TenantId = value;

                if (String.Compare(key, "scope", StringComparison.OrdinalIgnoreCase) == 0)
                    state.Scope = value;

            }
            return state;
        }
    }
}
