/*
 * Trades an authorization code for an access token with a synchronous HttpWebRequest. The
 * constructor takes the code from the query string and, when a state value is present, decodes the
 * client id, secret, redirect URL and domain from it. DoTokensRequest builds the form body by
 * hand, posts it to the domain's token path and reads access_token from the JSON reply. Any
 * failure is caught and recorded in HasErrors, Error and ErrorDescription, and the returned pair's
 * token fields are left unset.
 */
using Newtonsoft.Json;
using SmartPreviewService.Fetchers.Egynte.Models;
using System;
using System.IO;
using System.Net;
using System.Web;

namespace SmartPreviewService.Fetchers.Authentication
{
    public class EgnyteAuthentication : IAuthentication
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
        private readonly string _domain;

        public EgnyteAuthentication(HttpContext context)
        {
            _authCode = context.Request.QueryString[AUTH_CODE_PARAM] ?? string.Empty;
            string authState = context.Request.QueryString[AUTH_STATE_PARAM] ?? string.Empty;

            // Without state these fields stay null, and Uri.EscapeDataString then throws
            // ArgumentNullException in DoTokensRequest, which the catch records as an error.
            if (!string.IsNullOrWhiteSpace(authState))
            {
                State state = new State();
                State parsedState = state.ParseState(authState);

                _clientId = parsedState.ClientId;
                _clientSecret = parsedState.ClientSecret;
                _redirectUrl = parsedState.RedirectUrl;
                _domain = parsedState.Domain;
            }
        }

        public OAuthTokenPair DoTokensRequest()
        {
            OAuthTokenPair tokensPair = new OAuthTokenPair();
            try
            {
                string authCodeStr = "client_id=" + Uri.EscapeDataString(_clientId);
                authCodeStr += "&client_secret=" + Uri.EscapeDataString(_clientSecret);
                authCodeStr += "&redirect_uri=" + _redirectUrl;
                authCodeStr += "&code=" + Uri.EscapeDataString(_authCode);
                authCodeStr += "&grant_type=authorization_code";

                // ContentLength below must equal this byte count, because exactly these bytes are
                // written to the request stream.
                byte[] authCodeBytes = System.Text.Encoding.ASCII.GetBytes(authCodeStr);

                HttpWebRequest resultRequest = (HttpWebRequest)WebRequest.Create("https://" + _domain + "/puboauth/token");
                resultRequest.Method = "POST";
                resultRequest.ContentType = "application/x-www-form-urlencoded";
                resultRequest.ContentLength = authCodeBytes.Length;

                using (Stream stream = resultRequest.GetRequestStream())
                {
                    stream.Write(authCodeBytes, 0, authCodeBytes.Length);
                }

                // GetResponse throws WebException for error statuses, so a rejected code ends in
                // the catch rather than being parsed.
                HttpWebResponse tokensResponse = (HttpWebResponse)resultRequest.GetResponse();
                string authenticationResult = new StreamReader(tokensResponse.GetResponseStream()).ReadToEnd();
                EgnyteAuthenticationTokenResult authenticationTokenResult = JsonConvert.DeserializeObject<EgnyteAuthenticationTokenResult>(authenticationResult);

                tokensPair.AccessToken = authenticationTokenResult.AccessToken;
                // Only access_token is mapped from the reply; RefreshToken is given a fixed text.
                tokensPair.RefreshToken = "There is no need for a Refresh Token";
            }
            catch (Exception exception)
            {
                HasErrors = true;
                Error = exception.Message;
                ErrorDescription = exception.ToString();
            }

            return tokensPair;
        }
    }
}
