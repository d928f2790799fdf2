// Stand-in for the SharePoint add-in token helper (ACS sign-in): reads the context token from a request;
// validating a token or issuing an access token needs the sign-in service, so those calls refuse.
using System;
using System.Web;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;

namespace SmartPreviewAppWeb
{
    public class SharePointContextToken
    {
        public string RawToken { get; set; }
    }

    public class OAuth2AccessTokenResponse
    {
        public string AccessToken { get; set; }
    }

    public static class TokenHelper
    {
        private static readonly string[] ContextTokenParameters = { "AppContext", "AppContextToken", "AccessToken", "SPAppToken" };

        public static string GetContextTokenFromRequest(HttpRequest request)
        {
            foreach (var name in ContextTokenParameters)
            {
                if (!string.IsNullOrEmpty(request.Form[name])) return request.Form[name];
                if (!string.IsNullOrEmpty(request.QueryString[name])) return request.QueryString[name];
            }
            return null;
        }

        public static SharePointContextToken ReadAndValidateContextToken(string contextTokenString, string appHostUrl)
        {
            throw new UnauthorizedAccessException("No sign-in service to validate the context token");
        }

        public static OAuth2AccessTokenResponse GetAccessToken(SharePointContextToken contextToken, string targetHost)
        {
            throw new UnauthorizedAccessException("No sign-in service to issue an access token");
        }

        public static ClientContext GetClientContextWithContextToken(string targetUrl, string contextTokenString, string appHostUrl)
        {
            var contextToken = ReadAndValidateContextToken(contextTokenString, appHostUrl);
            return GetClientContextWithAccessToken(targetUrl, GetAccessToken(contextToken, new Uri(targetUrl).Authority).AccessToken);
        }

        /// <summary>
        /// A context on the event's host web (or app web); null for an event without app properties. The event's
        /// token is not checked here (no sign-in service): the context reaches no server anyway.
        /// </summary>
        public static ClientContext CreateAppEventClientContext(SPRemoteEventProperties properties, bool useAppWeb)
        {
            var app = properties.AppEventProperties;
            if (app == null) return null;
            return new ClientContext((useAppWeb ? app.AppWebFullUrl : app.HostWebFullUrl).AbsoluteUri);
        }

        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            return new ClientContext(targetUrl) { AccessToken = accessToken };
        }
    }
}
