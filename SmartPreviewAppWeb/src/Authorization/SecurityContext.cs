/*
 * Holds who is calling and with which token. The three-argument constructor stores the SharePoint
 * URL, app host and context token, then immediately runs EnsureToken to set UserId. UserId becomes
 * "Anonymous" without a token, or a claim from the token itself when its appctxsender claim
 * doesn't start with the fixed identifier. Otherwise it becomes a claim from the SharePoint access
 * token obtained through TokenHelper, which is also cached for AccessToken. The HttpRequest
 * constructor then asks the configured checker to validate the token.
 */
using System;
using Microsoft.SharePoint.Client;
using SmartPreviewAppWeb.Logging;
using SmartPreview.Common;
using SmartPreview.Common.Utils;
using System.Web;

namespace SmartPreviewAppWeb.Authorization
{
    public class SecurityContext
    {
        private string _accessToken; 

        public string SharepointUrl { get; set; }

        public string ContextToken { get; set; }

        public string AppHostUrl { get; set; }

        public string UserId { get; set; }

        internal string AccessToken
        {
            get
            {
                // Only the SharePoint branch of EnsureToken assigns _accessToken. In the other
                // branches it stays null, so each read reruns EnsureToken and returns null.
                if (_accessToken == null) EnsureToken();
                return _accessToken;
            }
            private set
            {
                _accessToken = value;
            }
        }

        public SecurityContext()
        {
        }

        /// <summary>
        /// The context token, the SPHostUrl query value and the Host header feed the three-argument
        /// constructor, which runs EnsureToken before this body.
        /// </summary>
        public SecurityContext(HttpRequest request) : this(TokenHelper.GetContextTokenFromRequest(request), request.QueryString["SPHostUrl"], request.Headers["Host"])
        {
            // Requests without a context token skip validation and stay anonymous.
            if (string.IsNullOrEmpty(ContextToken)) return;

            if (!AccessCheckerFactory.GetInstance(this).IsTokenValid(ContextToken))
            {
                SmartPreviewLogger.Error("[SecurityContext] Cannot validate received token. Request will be dropped");
                throw new UnauthorizedAccessException("[SecurityContext] Cannot validate received token. Request will be dropped");
            }
        }

        /// <summary>
        /// Makes sure that ContextToken is being set - various contextation strategies may be applied - SharepointContext token, JWT token for Hub scenario, ... 
        /// </summary>
        public void EnsureToken()
        {

            if (string.IsNullOrEmpty(ContextToken))
            {
                UserId = "Anonymous";
            }

            else if (!JWTUtils.GetPropertyFromToken(ContextToken, "appctxsender", String.Empty).StartsWith("00000003-0000-0ff1-ce00-000000000000"))
            {
                EnsureRequestIdentity(ContextToken);
            }
            else
            {
                // The context token is validated against the app host before an access token is
                // requested for the SharePoint host's authority. A null or malformed SharepointUrl
                // makes the Uri constructor throw.
                SharePointContextToken token = TokenHelper.ReadAndValidateContextToken(ContextToken, AppHostUrl);
                Uri sharepointUrl = new Uri(SharepointUrl);

                //extract accessToken from contextToken
                var _cachedAccessToken = TokenHelper.GetAccessToken(token, sharepointUrl.Authority).AccessToken;
                _accessToken = _cachedAccessToken;
                EnsureRequestIdentity(_accessToken);
            }
        }
        /// <summary>
        /// Takes the first non-empty claim among nameid, upn and unique_name; if none is present,
        /// UserId keeps its previous value.
        /// </summary>
        private void EnsureRequestIdentity(string token)
        {
            if (!String.IsNullOrEmpty(JWTUtils.GetPropertyFromToken(token, "nameid", String.Empty)))
            {
                UserId = JWTUtils.GetPropertyFromToken(token, "nameid", String.Empty);
            }
            else if (!String.IsNullOrEmpty(JWTUtils.GetPropertyFromToken(token, JWTUtils.UPN_PROPERTY, String.Empty)))
            {
                UserId = JWTUtils.GetPropertyFromToken(token, JWTUtils.UPN_PROPERTY, String.Empty);
            }
            else if (!String.IsNullOrEmpty(JWTUtils.GetPropertyFromToken(token, JWTUtils.UNIQUENAME_PROPERTY, String.Empty)))
            {
                UserId = JWTUtils.GetPropertyFromToken(token, JWTUtils.UNIQUENAME_PROPERTY, String.Empty);
            }
        }

        public SecurityContext(string contextTokenString, string sharepointUrl, string appHostUrl)
        {
            SharepointUrl = sharepointUrl;
            AppHostUrl = appHostUrl;
            ContextToken = contextTokenString;
            EnsureToken();
        }

        #region Identification
        private void IdentifyRequest(string contextTokenString, string sharepointUrl, string appHostUrl, out string userId, out string sharepointSiteCollection)
        {
            userId = string.Empty;
            sharepointSiteCollection = string.Empty;
            // Any missing input returns both outputs empty without calling SharePoint.
            if (string.IsNullOrEmpty(contextTokenString) || string.IsNullOrEmpty(sharepointUrl) ||
                string.IsNullOrEmpty(appHostUrl))
                return;
            var clientContext = TokenHelper.GetClientContextWithContextToken(sharepointUrl,
                contextTokenString, appHostUrl);

            var currentWeb = clientContext.Web;
            var rootWeb = clientContext.Site.RootWeb;
            clientContext.Load(currentWeb, w => w.CurrentUser, w => w.Url);
            clientContext.Load(rootWeb, w => w.Url);
            // A single ExecuteQuery round trip fills in the current user, the web URL and the root
            // web URL loaded above.
            clientContext.ExecuteQuery();


            // The user is identified by e-mail here, and the site collection by the root web URL.
            userId = currentWeb.CurrentUser == null ? string.Empty : currentWeb.CurrentUser.Email;
            sharepointSiteCollection = rootWeb.Url;
        }
        #endregion
    }
}
