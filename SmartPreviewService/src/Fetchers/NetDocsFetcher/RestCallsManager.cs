/*
 * Sends authenticated HTTP requests to the server address held by an authentication provider, over
 * an HttpClient the caller supplies. The constructor requires the provider to already hold a
 * server address and an access token. DoRequest then issues GET requests that carry that token as
 * a bearer header and returns the body as a rewound in-memory stream. RefreshTokens posts the
 * stored refresh token with Basic client credentials and returns the new access and refresh token
 * pair, leaving the caller to store them.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Web.Script.Serialization;

//Custom

using SmartPreview.Common.Utils;
using SmartPreviewService.Logging;
using SmartPreviewService.Fetchers.Authentication;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{
    public class RestCallsManager
    {
        private HttpClient _client;
        private IAuthenticationProvider _authenticationProvider;

        /// <summary>
        /// A missing server address or access token stops construction with an
        /// ApplicationException, so no instance is created without both.
        /// </summary>
        public RestCallsManager(IAuthenticationProvider authenticationProvider, HttpClient client)
        {
            _client = client;
            _authenticationProvider = authenticationProvider;

            if (string.IsNullOrEmpty(authenticationProvider.ServerAddress))
            {
                throw new ApplicationException("Please add a base API url to the Web.Config file.");
            }

            if (string.IsNullOrEmpty(authenticationProvider.AccessToken))
            {
                throw new ApplicationException("Please add an AccessToken to the fetcher configuration.");
            }
        }

        internal OAuthTokenPair RefreshTokens(string clientId, string clientSecret)
        {
            try
            {
                OAuthTokenPair oauthTokenPair = new OAuthTokenPair();

                // Trailing slashes are trimmed first, so a server address ending in / yields the
                // same URI as one without it.
                string requestUri = _authenticationProvider.ServerAddress.TrimEnd('/') + "/v1/OAuth";

                var request = new HttpRequestMessage(HttpMethod.Post, requestUri);

                // The Basic credentials are the Base64 of "clientId:clientSecret" encoded as
                // ASCII; a client id of abc and a secret of xyz give Basic YWJjOnh5eg==.
                request.Headers.Add("Authorization", "Basic " +
                        Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", clientId, clientSecret))));

                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>()
            {
                {"grant_type", "refresh_token"},
                {"refresh_token", _authenticationProvider.RefreshToken},
            });

                // Both waits block the calling thread until the send and the body read finish. A
                // failure surfaces as an AggregateException, which the catch below logs and
                // rethrows.
                var response = _client.SendAsync(request);
                response.Wait();

                var result = response.Result.Content.ReadAsStringAsync();
                result.Wait();

                var json = new JavaScriptSerializer()
                {
                    MaxJsonLength = Int32.MaxValue,
                    RecursionLimit = Int32.MaxValue,
                };


                var data = (Dictionary<string, object>)json.DeserializeObject(result.Result);

                if (data != null)
                {
                    // Indexing the dictionary throws KeyNotFoundException when the body lacks
                    // access_token or refresh_token, and that exception also ends in the catch
                    // block.
                    oauthTokenPair.AccessToken = data["access_token"].ToString();
                    oauthTokenPair.RefreshToken = data["refresh_token"].ToString();

                    return oauthTokenPair;
                } else
                {
                    throw new ApplicationException("[Authorize] Null result returned when authorizing application");
                }
            }
            catch (Exception ex)
            {

                PreviewLogger.Instance.Error($"Error while retrieving the access token from NetDocs. Exception: {ex.ToString()} ");

                throw;
            }

        }


        /// <summary>
        /// Builds the query from parameters, sends a GET with the current access token, and copies
        /// the body into a MemoryStream positioned at 0, which the caller then owns. For parameters
        /// {"q": "a b", "n": 2} and url /v1/Search, the request goes to ServerAddress +
        /// "/v1/Search?q=a+b&amp;n=2". The url is appended with no slash handling, so it must begin
        /// with the separator the server address lacks.
        /// </summary>
        public Stream DoRequest(string url, Dictionary<string, object> parameters = null)
        {
            var parametersString = new StringBuilder();
            var content = new MemoryStream();

            HttpStatusCode statusCode;
            var separator = "";
            if (parameters != null)
            {
                foreach (var item in parameters)
                {
                    // Keys and values are URL-encoded separately, and the separator becomes & only
                    // after the first pair, so no leading or trailing & appears.
                    parametersString.AppendFormat("{0}{1}={2}", separator
                                                , HttpUtility.UrlEncode(item.Key)
                                                , HttpUtility.UrlEncode(item.Value.ToString()));

                    separator = "&";
                }
            }

            // If the parametersString has a value then send the URI request concantinating the ? otherwise dont concantinate just the URL. 
            // Some APIS dont like the ? or unnecessary characters when querying end points recieve null
            string requestUri = parameters != null ? $"{_authenticationProvider.ServerAddress}{url}?{parametersString.ToString()}"
                                     : $"{_authenticationProvider.ServerAddress}{url}";

            // This variable gets the reasonPhases from the response message. 
            string resultString;

            PreviewLogger.Instance.Debug($"Send REST api request to '{requestUri}'");

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);

            try
            {
                AddRequestHeaders(request, _authenticationProvider.AccessToken);

                using (HttpResponseMessage response = _client.SendAsync(request).GetAwaiter().GetResult())
                {
                    statusCode = response.StatusCode;

                    var responseMessage = $"Http Response code received: {response.StatusCode}. Reason: {response.ReasonPhrase}.";
                    PreviewLogger.Instance.Debug(responseMessage);

                    //401 Unauthorized
                    if (statusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 gets its own exception type, so callers can tell a rejected token
                        // apart from other failures. Every other status except 200, including
                        // other 2xx codes, is raised below as a plain Exception.
                        throw new UnauthorizedAccessException("NetDocs request for URL: " + requestUri + " failed. Request was unauthorized. " + responseMessage);
                    }
                    //200 OK
                    else if (statusCode != HttpStatusCode.OK)
                    {
                        throw new Exception("NetDocs request for URL: " + requestUri + " failed. " + responseMessage);
                    }

                    // The body is copied out because the response, and its content stream with it,
                    // is disposed at the end of the using block. The Seek rewinds the copy so the
                    // caller reads from the first byte.
                    using (var responseMessageAsync = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    {
                        responseMessageAsync.CopyTo(content);
                        content.Seek(0, SeekOrigin.Begin);

                        resultString = response.ReasonPhrase;
                    }
                }
            }
            finally
            {
                request.Dispose();
            }

            return content;
        }

        /// <summary>
        /// Adds an Accept header for JSON and an Authorization header of the form "Bearer
        /// &lt;token&gt;".
        /// </summary>
        private void AddRequestHeaders(HttpRequestMessage request, string accessToken)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            PreviewLogger.Instance.Debug("AddRequestHeaders: Sending access token as header.");

            request.Headers.Add("Authorization", "Bearer " + accessToken);
        }
    }
}
