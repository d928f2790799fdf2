/*
 * Exchanges an authorization code for an access and refresh token, taking the token endpoint from
 * the authProvider query parameter rather than from state. The constructor stores the code and
 * endpoint and, when state is present, the client id, secret and redirect URL decoded from it.
 * DoTokensRequest first checks that the endpoint is an absolute HTTPS URL on an accepted host. It
 * then posts the code with HTTP Basic client credentials and parses the JSON reply. Every failure,
 * including the endpoint check, is caught and recorded in HasErrors, Error and ErrorDescription,
 * so callers must check HasErrors when they get an empty pair.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace SmartPreviewService.Fetchers.Authentication
{
    public class NetDocsAuthentication : IAuthentication
    {
        private const string AUTH_CODE_PARAM = "code";
        private const string AUTH_STATE_PARAM = "state";

        private readonly string _authCode;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUrl;
        /// <summary>
        /// Taken straight from the query string, so IsNetDocumentsTokenUrl checks it before any
        /// request is sent.
        /// </summary>
        private string _authUrl;

        public bool HasErrors { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }

        public NetDocsAuthentication(HttpContext context)
        {
            _authCode = context.Request.QueryString[AUTH_CODE_PARAM] ?? string.Empty;
            string authState = context.Request.QueryString[AUTH_STATE_PARAM] ?? string.Empty;
            _authUrl = context.Request.QueryString["authProvider"] ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(authState))
            {
                State state = new State();
                State parsedState = state.ParseState(authState);

                _clientId = parsedState.ClientId;
                _clientSecret = parsedState.ClientSecret;
                _redirectUrl = parsedState.RedirectUrl;
            }
        }

        public OAuthTokenPair DoTokensRequest()
        {
            OAuthTokenPair tokensPair = new OAuthTokenPair();
            try
            {
                // Keeps the client credentials from being sent to any host outside the two
                // accepted domains.
                if (!IsNetDocumentsTokenUrl(_authUrl))
                {
                    throw new ApplicationException("[Authorize] Invalid token endpoint: " + _authUrl);
                }

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _authUrl);
                // Basic credentials are the base64 of "clientId:clientSecret"; e.g. id "a" and
                // secret "b" give "a:b", encoded as "YTpi".
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", _clientId, _clientSecret))));
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    {"grant_type", "authorization_code"},
                    {AUTH_CODE_PARAM, _authCode},
                    {"redirect_uri", _redirectUrl}
                });

                HttpClient httpClient = new HttpClient();
                var responseTask = httpClient.SendAsync(request);
                // Blocks on the async calls so the method stays synchronous for its callers.
                responseTask.Wait();

                var readTask = responseTask.Result.Content.ReadAsStringAsync();
                readTask.Wait();

                // Besides 200, status 429 also goes on to parsing; any other status becomes an
                // exception whose message is the HTML built by BuildErrorMessage.
                if (responseTask.Result.StatusCode != HttpStatusCode.OK && responseTask.Result.StatusCode != (HttpStatusCode)429)
                {
                    StringBuilder messageContent = new StringBuilder();
                    messageContent = BuildErrorMessage(responseTask, readTask);
                    throw new ApplicationException(messageContent.ToString());
                }

                //Get the result
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = Int32.MaxValue,
                    RecursionLimit = Int32.MaxValue
                };

                // A JSON object comes back as a Dictionary; a JSON null gives null, and other JSON
                // shapes make the cast throw, which the catch records.
                var result = (Dictionary<string, object>)javaScriptSerializer.DeserializeObject(readTask.Result);

                if (result != null)
                {
                    // A missing key throws KeyNotFoundException, which is recorded by the catch
                    // below.
                    tokensPair.AccessToken = result["access_token"].ToString();
                    tokensPair.RefreshToken = result["refresh_token"].ToString();
                }
                else
                {
                    HasErrors = true;
                    Error = "[Authorize] Null result returned when authorizing application";
                    // The catch below overwrites Error with this same message and stores the full
                    // exception text in ErrorDescription.
                    throw new ApplicationException("[Authorize] Null result returned when authorizing application");
                }
            }
            catch (Exception exception)
            {
                HasErrors = true;
                Error = exception.Message;
                ErrorDescription = exception.ToString();
            }

            return tokensPair;
        }

        private static bool IsNetDocumentsTokenUrl(string url)
        {
            Uri uri;
            // Rejects relative, malformed and non-HTTPS URLs before the host is looked at.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            string host = uri.Host;
            // The suffix match includes the leading dot, so "x.netdocuments.com" passes, but
            // "netdocuments.com" itself and "mynetdocuments.com" fail.
            return host.EndsWith(".netdocuments.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".netvoyage.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds an HTML fragment with the status name and number in bold, a table of response
        /// headers, then the body, all HTML-encoded; e.g. status 400 appears as "BadRequest (400)".
        /// </summary>
        private static StringBuilder BuildErrorMessage(Task<HttpResponseMessage> requestTask, Task<string> readTask)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine($"<b>{requestTask.Result.StatusCode} ({(int)requestTask.Result.StatusCode})</b>");
            stringBuilder.AppendLine("<br/>");
            stringBuilder.AppendLine("<br/>");
            stringBuilder.AppendLine("<table>");
            foreach (var header in requestTask.Result.Headers)
                stringBuilder.AppendLine($"<tr><td>{HttpUtility.HtmlEncode(header.Key)}</td><td>{HttpUtility.HtmlEncode((string.Join(",", header.Value)))}</td></tr>");

            stringBuilder.AppendLine("</table>");
            stringBuilder.AppendLine("<br/>");
            stringBuilder.AppendLine("<br/>");
            stringBuilder.AppendLine(HttpUtility.HtmlEncode(readTask.Result));
            return stringBuilder;
        }
    }
}
