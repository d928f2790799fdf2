/*
 * Exchanges an OAuth authorization code from the callback query string for an access and refresh
 * token at an OAuth 2.0 v2 token endpoint. The constructor reads "code" and "state", decodes state
 * into endpoint, tenant, client credentials, redirect URL and scope, and builds the form body. If
 * either value is missing, it records the provider's error and error_description instead.
 * DoTokensRequest then posts that body and maps the JSON reply into an OAuthTokenPair, so it must
 * follow the constructor and does nothing when the constructor took the error path.
 */
using SmartPreviewService.Fetchers.SmartKnowledge;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;

namespace SmartPreviewService.Fetchers.Authentication
{
    public class AzureADAuthentication : IAuthentication
    {
        private const string AUTH_CODE_PARAM = "code";
        private const string AUTH_STATE_PARAM = "state";
        private const string ERROR_PARAM = "error";
        private const string ERROR_DESCRIPTION_PARAM = "error_description";

        public bool HasErrors { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }

        private string _authUrl;
        /// <summary>
        /// Stays null when the callback lacked code or state; DoTokensRequest checks for this and
        /// returns an empty pair without a network call.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _tokensPostData;

        public AzureADAuthentication(HttpContext context)
        {
            string authCode = context.Request.QueryString[AUTH_CODE_PARAM] ?? string.Empty;
            string authState = context.Request.QueryString[AUTH_STATE_PARAM] ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(authCode) && !string.IsNullOrWhiteSpace(authState))
            {
                State state = new State();
                State parsedState = state.ParseState(authState);

                // The endpoint is TokensUrl, then the tenant, then the fixed token path, e.g.
                // TokensUrl X and TenantId T give X/T/oauth2/v2.0/token.
                _authUrl = parsedState.TokensUrl + "/" + parsedState.TenantId + "/oauth2/v2.0/token";

                _tokensPostData = new List<KeyValuePair<string, string>>() {
                        new KeyValuePair<string, string>("grant_type", "authorization_code"),
                        new KeyValuePair<string, string>(AUTH_CODE_PARAM, authCode),
                        new KeyValuePair<string, string>("client_id", parsedState.ClientId),
                        new KeyValuePair<string, string>("client_secret", parsedState.ClientSecret),
                        new KeyValuePair<string, string>("redirect_uri", parsedState.RedirectUrl),
                        new KeyValuePair<string, string>("scope", SmartKnowledgeUtil.GetScopes(parsedState.Scope))
                };

            }
            else
            {
                // Reached when either code or state is blank or whitespace; the provider's own
                // error values are kept so the caller can report them.
                HasErrors = true;
                Error = context.Request.QueryString[ERROR_PARAM] ?? string.Empty;
                ErrorDescription = context.Request.QueryString[ERROR_DESCRIPTION_PARAM] ?? string.Empty;
            }
        }

        public OAuthTokenPair DoTokensRequest()
        {
            OAuthTokenPair tokensPair = new OAuthTokenPair();

            // An empty pair (both tokens null) is the result on the constructor's error path.
            if (_tokensPostData == null || _tokensPostData.Count == 0)
            {
                return tokensPair;
            }

            using (HttpClient httpClient = new HttpClient())
            {
                using (var content = new FormUrlEncodedContent(_tokensPostData))
                {
                    // After clearing, Content-Type is the only content header sent.
                    content.Headers.Clear();
                    content.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    // Both continuations are awaited with Wait, so tokensPair is filled before the
                    // method returns; an exception thrown inside reaches the caller wrapped in an
                    // AggregateException.
                    httpClient.PostAsync(_authUrl, content).ContinueWith(task =>
                    {
                        HttpResponseMessage response = task.Result;
                        response.Content.ReadAsStringAsync().ContinueWith(readTask =>
                        {
                            // Serves only as a shape for DeserializeAnonymousType; Json.NET
                            // matches these four property names against the reply.
                            var anonymousModel =
                                new
                                {
                                    refresh_token = "",
                                    access_token = "",
                                    error = "",
                                    error_description = ""
                                };

                            var tokenInfo = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(readTask.Result, anonymousModel);

                            // Any status other than 200 sets HasErrors and throws with the
                            // provider's error and description, so no tokens are returned.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                tokensPair.AccessToken = tokenInfo.access_token;
                                tokensPair.RefreshToken = tokenInfo.refresh_token;
                            }
                            else
                            {
                                HasErrors = true;
                                Error = "[Authorize] Null result returned when authorizing application";
                                throw new Exception("Error: " + tokenInfo.error + " . Description: " + tokenInfo.error_description);
                            }

                        }).Wait();
                    }).Wait();
                }
            }

            return tokensPair;
        }
    }
}
