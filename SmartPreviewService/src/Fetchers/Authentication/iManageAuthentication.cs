/*
 * Exchanges an authorization code for an access and refresh token by passing a form body to
 * IManageRequestManager, which sends it for the stored domain. The constructor reads code and
 * state, and decodes the client credentials, redirect URL and domain from state when it is
 * present. If the manager returns null, HasErrors and Error are set and an ApplicationException
 * propagates to the caller, since nothing here catches it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;

namespace SmartPreviewService.Fetchers.Authentication
{
    public class IManageAuthentication : IAuthentication
    {
        private const string AUTH_CODE_PARAM = "code";
        private const string AUTH_STATE_PARAM = "state";

        public bool HasErrors { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }

        private readonly string _authCode;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUrl;
        private string _domain;
        private readonly iManage.IManageRequestManager _requestManager;

        public IManageAuthentication(HttpContext context)
        {
            _authCode = context.Request.QueryString[AUTH_CODE_PARAM] ?? string.Empty;
            string authState = context.Request.QueryString[AUTH_STATE_PARAM] ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(authState))
            {
                State state = new State();
                State parsedState = state.ParseState(authState);

                _clientId = parsedState.ClientId;
                _clientSecret = parsedState.ClientSecret;
                _redirectUrl = parsedState.RedirectUrl;
                _domain = parsedState.Domain;
            }

            // Created in every case, even without state, so DoTokensRequest always has a manager
            // to call.
            _requestManager = new iManage.IManageRequestManager();
        }

        public OAuthTokenPair DoTokensRequest()
        {
            OAuthTokenPair tokensPair = new OAuthTokenPair();

            FormUrlEncodedContent tokensRequestData = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"client_id", _clientId},
                {"client_secret", _clientSecret},
                {AUTH_CODE_PARAM, _authCode},
                {"redirect_uri", _redirectUrl}
            });

            Dictionary<string, object> result = _requestManager.GetTokenPair(tokensRequestData, _domain);

            if (result != null)
            {
                // Both keys must be present in the reply; a missing one throws
                // KeyNotFoundException, which is not caught here.
                tokensPair.AccessToken = result["access_token"].ToString();
                tokensPair.RefreshToken = result["refresh_token"].ToString();
            }
            else
            {
                HasErrors = true;
                Error = "[Authorize] Null result returned when authorizing application";
                throw new ApplicationException("[Authorize] Null result returned when authorizing application");
            }

            return tokensPair;
        }
    }
}
