/*
 * Holds the current access and refresh tokens and uses them for two calls: reading a document from
 * the SmartHub and renewing the pair at the Azure AD token endpoint. A 401 from the document call
 * surfaces as UnauthorizedAccessException. After RefreshToken succeeds, both fields hold the new
 * pair, so repeating the document call on the same instance sends the new access token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using SmartPreviewService.Fetchers.Authentication;
using SmartPreviewService.Fetchers.SmartKnowledge.Models;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers.SmartKnowledge
{
    /// <summary>
    /// Calls the SmartHub's document API with the Azure AD access token, and renews the tokens at
    /// the Azure AD token endpoint.
    /// </summary>
    public class SmartKnowledgeClient
    {
        private string _accessToken;
        private string _refreshToken;
        private readonly string _smartHubAddress;

        public SmartKnowledgeClient(string accessToken, string refreshToken, string smartHubAddress)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            // A trailing slash is cut so the address joins the path with a single slash: 'X/'
            // gives 'X/api/documents/...'.
            _smartHubAddress = (smartHubAddress ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// GET {SmartHubAddress}/api/documents/{id}: the document with its content. A refused token
        /// (401) throws UnauthorizedAccessException; any other failure throws the WebException.
        /// </summary>
        public DocumentData GetDocumentCompleteData(string docId)
        {
            // The id is escaped as one path segment, so an id such as 'a b' is sent as 'a%20b'.
            var request = (HttpWebRequest)WebRequest.Create(_smartHubAddress + "/api/documents/" + Uri.EscapeDataString(docId));
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + _accessToken;

            try
            {
                // GetResponse throws WebException for any non-success status, so only a 2xx answer
                // reaches the deserializer.
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject<DocumentData>(reader.ReadToEnd());
                }
            }
            catch (WebException exc) when ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 matches the filter. Other statuses, and failures without a response
                // such as timeouts, leave the method as the original WebException.
                throw new UnauthorizedAccessException("[SmartKnowledgeClient] The SmartHub refused the access token.", exc);
            }
        }

        /// <summary>
        /// Redeems the refresh token at {MSLoginEndpoint}/{TenantId}/oauth2/v2.0/token for a new pair;
        /// a refused refresh throws UnauthorizedAccessException.
        /// </summary>
        public OAuthTokenPair RefreshToken(SmartKnowledgeFetcherUISettings settings)
        {
            var tokenUrl = settings.MSLoginEndpoint.TrimEnd('/') + "/" + settings.TenantId + "/oauth2/v2.0/token";
            var postData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", _refreshToken),
                new KeyValuePair<string, string>("client_id", settings.ClientId),
                new KeyValuePair<string, string>("client_secret", settings.ClientSecret),
                new KeyValuePair<string, string>("scope", SmartKnowledgeUtil.GetScopes(settings.Scope))
            };

            // Blocking on the async calls with ConfigureAwait(false) keeps the continuations off
            // the caller's synchronization context, so the wait does not deadlock under ASP.NET.
            using (var httpClient = new HttpClient())
            using (var content = new FormUrlEncodedContent(postData))
            using (var response = httpClient.PostAsync(tokenUrl, content).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                // The body is read before the status check so that an error answer's error and
                // error_description can be logged and thrown.
                var body = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                var tokenInfo = JsonConvert.DeserializeAnonymousType(body, new { access_token = "", refresh_token = "", error = "", error_description = "" });

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    PreviewLogger.Instance.Error("[SmartKnowledgeClient][RefreshToken] " + tokenInfo?.error + ": " + tokenInfo?.error_description);
                    throw new UnauthorizedAccessException("Error: " + tokenInfo?.error + " . Description: " + tokenInfo?.error_description);
                }

                // The next request of this client goes out with the new token.
                _accessToken = tokenInfo.access_token;
                // The returned refresh token replaces the one that was sent, so the next refresh
                // uses it.
                _refreshToken = tokenInfo.refresh_token;
                // The pair is also returned because the client keeps it only in memory; storing it
                // is up to the caller.
                return new OAuthTokenPair { AccessToken = tokenInfo.access_token, RefreshToken = tokenInfo.refresh_token };
            }
        }
    }
}
