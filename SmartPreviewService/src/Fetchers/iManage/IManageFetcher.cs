/*
 * Fetches a document for preview from a remote document service and builds the control that
 * collects the fetcher's OAuth settings. GetSearchItemData resolves a customer id and an item id,
 * then loads the document's metadata and content stream through IManageFetcherProvider and wraps
 * them in a fetcher response. On an authentication failure it refreshes the token pair, hands it
 * to IManageFetcherUtil.SaveNewTokensToXml and retries once. ExtractSettings writes the client id,
 * secret, tokens and server address into a semicolon-separated string, and InitializeSettings
 * reads those same keys back when a fetcher is constructed from name-value parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers.Authentication;
using SmartPreviewService.Fetchers.iManage.Models;
using SmartPreviewService.Logging;
using Fetcher = RallaRen.LongitudePreviewServices.LongitudeFetcherInterface.Fetcher;
using FetcherItemResponseMessage = RallaRen.LongitudePreviewServices.LongitudeFetcherInterface.FetcherItemResponseMessage;
using FetcherRequestItemData = RallaRen.LongitudePreviewServices.LongitudeFetcherInterface.FetcherRequestItemData;
using System.Net;
using System.IO;

namespace SmartPreviewService.Fetchers.iManage
{
    /// <summary>
    /// Implements both the fetcher contract and the custom settings UI, so one instance serves
    /// previews and settings extraction; both paths read _iManageFetcherSettings.
    /// </summary>
    public class IManageFetcher : Fetcher , ICutomFetcherUI
    {
        private IManageFetcherSettings _iManageFetcherSettings;
        private readonly IManageFetcherProvider _provider;
        /// <summary>
        /// ThreadStatic gives each thread its own copy. The flag blocks a second refresh inside the
        /// recursive retry on the same thread without suppressing retries for requests running on
        /// other threads.
        /// </summary>
        [ThreadStatic]
        private static bool _retryingAfterRefresh;
        /// <summary>
        /// Errors during construction are logged and swallowed, so the instance is still created,
        /// and any settings assigned before the failure stay set.
        /// </summary>
        public IManageFetcher(List<NameValuePair<string, object>> parameters)
        {
            try
            {
                _provider = new IManageFetcherProvider();

                InitializeSettings(parameters);
                
            }
            catch (Exception e)
            {
                PreviewLogger.Instance.Error("[IManageFetcher] Initialization error: ", e);
            }
        }

        /// <summary>
        /// The item id is the part of DocumentUri after the first /d/ marker, and a URI without
        /// that marker is rejected before any document request is made. Metadata is fetched before
        /// the content, and the metadata's Extension is passed with the stream to
        /// IManageFetcherUtil.GetFetcherItemResponse.
        /// </summary>
        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            Stream documentStream;
            Document document;
            try
            {
                // After the first successful lookup for a server address, this value comes from a
                // cache and sends no request.
                var customerId = _provider.GetCustomerId(_iManageFetcherSettings);
                var itemId = _provider.GetItemId(requestItem.DocumentUri);

                if (string.IsNullOrEmpty(itemId))
                {
                    throw new Exception($"[IManageFetcher] Cannot extract document Id. Invalid document Uri: {requestItem.DocumentUri}");
                }

                document = _provider.GetDocumentResponse(customerId, itemId, _iManageFetcherSettings);
                documentStream = _provider.GetDocumentBlobResponse(customerId, itemId, _iManageFetcherSettings);
            }
            catch (WebException e)
            {

                // Only protocol errors are considered for a refresh, and only when this thread is
                // not already inside a retry. Every other WebException, and any auth failure
                // during the retry, falls through to the log-and-rethrow below.
                if (e.Status == WebExceptionStatus.ProtocolError && !_retryingAfterRefresh)
                {
                    // Two signals count as an auth failure: an HTTP 401 on the response, or the
                    // message texts that IManageFetcherProvider.GetCustomerIdResponse puts into
                    // the WebException it throws when the service reports the request as not
                    // authenticated.
                    if ((e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized) || 
                        e.Message.Equals("non-authenticated") || e.Message.Equals("not-authenticated"))
                    {
                        PreviewLogger.Instance.Warn("[IManageFetcher][GetSearchItemData] Unauthorized Exception: " + e + ". Refreshing access token.");
                        // The refresh uses the refresh token, client id and secret from the
                        // current settings. An exception thrown here is not caught by this handler
                        // and propagates to the caller.
                        OAuthTokenPair tokenPair = _provider.GetRefreshedAccessTokenPair(_iManageFetcherSettings);
                        
                        IManageFetcherUtil.SaveNewTokensToXml(tokenPair, requestItem.DocumentUri, _iManageFetcherSettings);

                        // The retry happens once: if refreshed tokens are still rejected, the
                        // auth failure is logged and rethrown.
                        _retryingAfterRefresh = true;
                        try
                        {
                            // The recursive call repeats the whole sequence, including the
                            // customer id lookup and both document requests.
                            return GetSearchItemData(requestItem);
                        }
                        finally
                        {
                            _retryingAfterRefresh = false;
                        }
                    }
                }
                
                PreviewLogger.Instance.Error("[IManageFetcher] GetSearchItemData error: ", e);
                throw;
            }

            return IManageFetcherUtil.GetFetcherItemResponse(documentStream, requestItem.DocumentUri, document.Extension);
        }

        /// <summary>
        /// Builds the control from new settings created from fetcherConfig, not from this
        /// instance's own settings.
        /// </summary>
        public Control BuildCustomControl(configurationFetcher fetcherConfig)
        {
            var iManageFetcherSettings = new IManageFetcherSettings(fetcherConfig);

            return new IManageFetcherControl(iManageFetcherSettings);
        }

        /// <summary>
        /// For each of the four credentials, a non-empty form value wins and otherwise the current
        /// setting is kept, so blank fields do not wipe stored values. ServerAddress always comes
        /// from prefix. If only a new access token is typed in and prefix is P, the result reads
        /// ClientId:&lt;old&gt;;ClientSecret:&lt;old&gt;;AccessToken:&lt;new&gt;;RefreshToken:&lt;old&gt;;ServerAddress:P,
        /// with each value passed through Util.EscapeSpecialCharacters first.
        /// </summary>
        public string ExtractSettings(string prefix, NameValueCollection parameters, List<NameValuePair<string, object>> existingSettings = null)
        {
            var settings = new List<string>();
            
            // Add Client ID to the settings string if already present in parameters
            var clientId = string.IsNullOrEmpty(parameters[IManageFetcherControl.CLIENT_ID_TEXTBOX_ID]) ?
                _iManageFetcherSettings.ClientId : parameters[IManageFetcherControl.CLIENT_ID_TEXTBOX_ID];

            // Add Client Secret to the settings string if already present in parameters
            var clientSecret = string.IsNullOrEmpty(parameters[IManageFetcherControl.CLIENT_SECRET_TEXTBOX_ID]) ?
                _iManageFetcherSettings.ClientSecret : parameters[IManageFetcherControl.CLIENT_SECRET_TEXTBOX_ID];

            // Add Access Token to the settings string if already present in parameters
            var accessToken = string.IsNullOrEmpty(parameters[IManageFetcherControl.ACCESS_TOKEN_TEXTBOX_ID]) ?
                _iManageFetcherSettings.AccessToken : parameters[IManageFetcherControl.ACCESS_TOKEN_TEXTBOX_ID];

            // Add Refresh Token to the settings string if already present in paramters
            var refreshToken = string.IsNullOrEmpty(parameters[IManageFetcherControl.REFRESH_TOKEN_TEXTBOX_ID]) ?
                _iManageFetcherSettings.RefreshToken : parameters[IManageFetcherControl.REFRESH_TOKEN_TEXTBOX_ID];

            settings.Add($"ClientId:{Util.EscapeSpecialCharacters(clientId)}");
            settings.Add($"ClientSecret:{Util.EscapeSpecialCharacters(clientSecret)}");
            settings.Add($"AccessToken:{Util.EscapeSpecialCharacters(accessToken)}");
            settings.Add($"RefreshToken:{Util.EscapeSpecialCharacters(refreshToken)}");
            settings.Add($"ServerAddress:{Util.EscapeSpecialCharacters(prefix)}");

            return String.Join(";", settings);
        }

        /// <summary>
        /// Matches keys case-insensitively against the five names that ExtractSettings writes.
        /// Unknown keys are ignored, and a repeated key leaves its last value.
        /// </summary>
        private void InitializeSettings(List<NameValuePair<string, object>> parameters)
        {
            _iManageFetcherSettings = new IManageFetcherSettings();
            foreach (var param in parameters)
            {
                if (param.Key.Equals("ClientId", StringComparison.InvariantCultureIgnoreCase))
                {
                    _iManageFetcherSettings.ClientId = param.Value.ToString();
                }

                if (param.Key.Equals("ClientSecret", StringComparison.InvariantCultureIgnoreCase))
                {
                    _iManageFetcherSettings.ClientSecret = param.Value.ToString();
                }

                if (param.Key.Equals("AccessToken", StringComparison.InvariantCultureIgnoreCase))
                {
                    _iManageFetcherSettings.AccessToken = param.Value.ToString();
                }

                if (param.Key.Equals("RefreshToken", StringComparison.InvariantCultureIgnoreCase))
                {
                    _iManageFetcherSettings.RefreshToken = param.Value.ToString();
                }

                if (param.Key.Equals("ServerAddress", StringComparison.InvariantCultureIgnoreCase))
                {
                    _iManageFetcherSettings.ServerAddress = param.Value.ToString();
                }
            }
        }
    }


    /// <summary>
    /// Web control for the fetcher settings page: client id and secret fields, an Authorize button,
    /// and access and refresh token fields that stay hidden until the button is clicked.
    /// </summary>
    public class IManageFetcherControl : Control
    {
        /// <summary>
        /// ExtractSettings reads parameters under these same keys, and the button script looks the
        /// fields up by them, so renaming one side breaks the other.
        /// </summary>
        internal static readonly string CLIENT_ID_TEXTBOX_ID = "iManageClientId_TextBox";
        internal static readonly string CLIENT_SECRET_TEXTBOX_ID = "iManageClientSecret_TextBox";
        internal static readonly string ACCESS_TOKEN_TEXTBOX_ID = "iManageAccessToken_TextBox";
        internal static readonly string REFRESH_TOKEN_TEXTBOX_ID = "iManageRefreshToken_TextBox";

        #region UI ControlsInitializations
        private System.Web.UI.WebControls.TextBox _clientIdTextBox;
        private System.Web.UI.WebControls.TextBox _clientSecretTextBox;
        private System.Web.UI.WebControls.Label _clientIdLabel;
        private System.Web.UI.WebControls.Label _clientSecretLabel;
        private System.Web.UI.WebControls.Button _authorizeButton;
        private System.Web.UI.WebControls.TextBox _accessTokenTextBox;
        private System.Web.UI.WebControls.TextBox _refreshTokenTextBox;
        private System.Web.UI.WebControls.Label _accessTokenLabel;
        private System.Web.UI.WebControls.Label _refreshTokenLabel;
        #endregion

        /// <summary>
        /// Creates the child controls first and arranges them second, because PopulateCustomControl
        /// relies on the fields already being set.
        /// </summary>
        public IManageFetcherControl(IManageFetcherSettings iManageFetcherSettings)
        {
            InitializeAuthorizationControls(iManageFetcherSettings);
            PopulateCustomControl();
        }

        private void InitializeAuthorizationControls(IManageFetcherSettings iManageFetcherSettings)
        {
            _clientIdLabel = new System.Web.UI.WebControls.Label()
            {
                ID = $"ClienId_Label",
                Text = $"Client Id"
            };

            _clientIdLabel.CssClass = "label-wrapper";

            // ID Needed for OAuthCustom URL binding update
            _clientIdTextBox = new System.Web.UI.WebControls.TextBox()
            {
                ID = CLIENT_ID_TEXTBOX_ID
            };

            _clientIdTextBox.Text = iManageFetcherSettings.ClientId;

            _clientSecretLabel = new System.Web.UI.WebControls.Label()
            {
                ID = $"ClientSecret_Label",
                Text = $"Client Secret"
            };

            _clientSecretLabel.CssClass = "label-wrapper";

            // ID Needed for OAuthCustom URL binding update
            _clientSecretTextBox = new System.Web.UI.WebControls.TextBox()
            {
                ID = CLIENT_SECRET_TEXTBOX_ID
            };
            _clientSecretTextBox.TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
            _clientSecretTextBox.Text = iManageFetcherSettings.ClientSecret;

            //Authorize button
            _authorizeButton = new System.Web.UI.WebControls.Button()
            {
                ID = $"Authorize_Button",
                Text = $"Authorize"
            };

            // The script reads the client id and secret through globals named after the text box
            // IDs and builds a redirect to /Pages/OAuth.aspx on the current host. It packs the
            // client id, secret, redirect URL, server address and fetcher name into the state
            // parameter, then opens ServerAddress/auth/oauth2/authorize with response_type=code in
            // a new window. Finally it shows the hidden token fields and returns false, so the
            // button does not post the page back.
            _authorizeButton.Attributes.Add("onClick",
                $@"(function() {{
                clientId = { CLIENT_ID_TEXTBOX_ID }.value;
                clientSecret = { CLIENT_SECRET_TEXTBOX_ID }.value;                
                redirectUrl = window.location.protocol + '//' + window.location.host + '/Pages/OAuth.aspx';
                authProvider= '{ iManageFetcherSettings.ServerAddress.TrimEnd('/') }';  
                state = 'clientid=' + clientId + '&clientsecret=' + clientSecret + '&redirecturl=' + redirectUrl + '&domain=' + authProvider + '&fetcher=iManageFetcher';
                authUrl = '{ iManageFetcherSettings.ServerAddress.TrimEnd('/') }/auth/oauth2/authorize?response_type=code&client_id=' + clientId + '&scope=user&redirect_uri=' +
                    encodeURIComponent(redirectUrl) + '&state=' + encodeURIComponent(state);

                window.open(authUrl, '_blank');

                document.getElementById('iManageAccessToken_Label').style.display = 'block';
                document.getElementById('{ ACCESS_TOKEN_TEXTBOX_ID }').style.display = 'block';
                document.getElementById('iManageRefreshToken_Label').style.display = 'block';
                document.getElementById('{ REFRESH_TOKEN_TEXTBOX_ID }').style.display = 'block';
                
                
           }})();return false;");

            // This ID is written literally in the Authorize script, so it must stay
            // iManageAccessToken_Label; the same holds for iManageRefreshToken_Label below.
            _accessTokenLabel = new System.Web.UI.WebControls.Label()
            {
                ID = "iManageAccessToken_Label",
                Text = $"Access Token",
            };
            // Hidden with display:none on first render; the Authorize script switches this label
            // and its text box to block.
            _accessTokenLabel.Style.Add("display", "none");
            _accessTokenLabel.CssClass = "label-wrapper";

            this._accessTokenTextBox = new System.Web.UI.WebControls.TextBox()
            {
                ID = ACCESS_TOKEN_TEXTBOX_ID
            };
            this._accessTokenTextBox.Attributes.Add("placeholder", "Add Access Token here...");
            this._accessTokenTextBox.Text = iManageFetcherSettings.AccessToken;
            this._accessTokenTextBox.TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
            //hiding textbox and label because we are recieving access token in OAuth page.
            this._accessTokenTextBox.Style.Add("display", "none");

            this._refreshTokenLabel = new System.Web.UI.WebControls.Label()
            {
                ID = "iManageRefreshToken_Label",
                Text = $"Refresh Token",
            };

            this._refreshTokenLabel.Style.Add("display", "none");
            this._refreshTokenLabel.CssClass = "label-wrapper";

            this._refreshTokenTextBox = new System.Web.UI.WebControls.TextBox()
            {
                ID = REFRESH_TOKEN_TEXTBOX_ID
            };
            this._refreshTokenTextBox.Attributes.Add("placeholder", "Add Refresh Token here...");
            this._refreshTokenTextBox.TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
            this._refreshTokenTextBox.Text = iManageFetcherSettings.RefreshToken;
            //hiding textbox and label because we are recieving refresh token in OAuth page.
            this._refreshTokenTextBox.Style.Add("display", "none");
        }

        /// <summary>
        /// Wraps each element in a Panel with class row and puts its input inside a Panel with CSS
        /// class input-wrapper. The rows follow the order client id, client secret, Authorize
        /// button, access token, refresh token, and only the button row has no label.
        /// </summary>
        private void PopulateCustomControl()
        {
            var clientIdPanel = new System.Web.UI.WebControls.Panel();
            clientIdPanel.Attributes.Add("class", "row");
            clientIdPanel.Controls.Add(this._clientIdLabel);
            var clientIdInputWrapperPanel = new System.Web.UI.WebControls.Panel();
            clientIdInputWrapperPanel.CssClass = "input-wrapper";
            clientIdInputWrapperPanel.Controls.Add(this._clientIdTextBox);
            clientIdPanel.Controls.Add(clientIdInputWrapperPanel);
            this.Controls.Add(clientIdPanel);

            var clientSecretPanel = new System.Web.UI.WebControls.Panel();
            clientSecretPanel.Attributes.Add("class", "row");
            clientSecretPanel.Controls.Add(this._clientSecretLabel);
            var clientSecretInputWrapperPanel = new System.Web.UI.WebControls.Panel();
            clientSecretInputWrapperPanel.CssClass = "input-wrapper";
            clientSecretInputWrapperPanel.Controls.Add(this._clientSecretTextBox);
            clientSecretPanel.Controls.Add(clientSecretInputWrapperPanel);
            this.Controls.Add(clientSecretPanel);

            var authorizeButtonPanel = new System.Web.UI.WebControls.Panel();
            authorizeButtonPanel.Attributes.Add("class", "row");
            var authorizeButtonInputWrapperPanel = new System.Web.UI.WebControls.Panel();
            authorizeButtonInputWrapperPanel.CssClass = "input-wrapper";
            authorizeButtonInputWrapperPanel.Controls.Add(this._authorizeButton);
            authorizeButtonPanel.Controls.Add(authorizeButtonInputWrapperPanel);
            this.Controls.Add(authorizeButtonPanel);

            var accessTokenPanel = new System.Web.UI.WebControls.Panel();
            accessTokenPanel.Attributes.Add("class", "row");
            accessTokenPanel.Controls.Add(this._accessTokenLabel);
            var accessTokenInputWrapperPanel = new System.Web.UI.WebControls.Panel();
            accessTokenInputWrapperPanel.CssClass = "input-wrapper";
            accessTokenInputWrapperPanel.Controls.Add(this._accessTokenTextBox);
            accessTokenPanel.Controls.Add(accessTokenInputWrapperPanel);
            this.Controls.Add(accessTokenPanel);

            var refreshTokenPanel = new System.Web.UI.WebControls.Panel();
            refreshTokenPanel.Attributes.Add("class", "row");
            refreshTokenPanel.Controls.Add(this._refreshTokenLabel);
            var refreshTokenInputWrapperPanel = new System.Web.UI.WebControls.Panel();
            refreshTokenInputWrapperPanel.CssClass = "input-wrapper";
            refreshTokenInputWrapperPanel.Controls.Add(this._refreshTokenTextBox);
            refreshTokenPanel.Controls.Add(refreshTokenInputWrapperPanel);
            this.Controls.Add(refreshTokenPanel);
        }
    }
}
