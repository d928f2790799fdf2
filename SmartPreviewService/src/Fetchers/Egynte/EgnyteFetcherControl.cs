/*
 * Builds an ASP.NET server control that renders a form for connecting to Egnyte: domain, client
 * id, client secret, authorization code and access token, with some fields prefilled from an
 * EgnyteConfiguration. The constructor runs four initializers that create labels, text boxes and
 * buttons into private fields, then PopulateCustomControl nests those fields into row panels, so
 * it must run last. The two buttons carry inline browser scripts that cancel the postback and
 * drive the steps on the client. Authorize opens the Egnyte authorization page and reveals the
 * code row. Get Tokens opens the site's own Oauth.aspx page with the entered values and reveals
 * the access token row.
 */
using SmartPreviewService.Fetchers.Egynte.Models;
using System.Web.Security.AntiXss;

namespace SmartPreviewService.Fetchers.Egynte
{
    public class EgnyteFetcherControl : System.Web.UI.Control
    {
        /// <summary>
        /// These IDs are used both as server control IDs and inside the inline scripts'
        /// getElementById calls, so the scripts only find the elements while the rendered client
        /// ids equal these values.
        /// </summary>
        internal static readonly string ACCESS_TOKEN_TEXTBOX_ID = "EgnyteAccessToken_TextBox";
        internal static readonly string REFREST_TOKEN_TEXTBOX_ID = "EgnyteRefreshToken_TextBox";
        internal static readonly string AUTH_CODE_TEXTBOX_ID = "EgnyteAuthCode_TextBox";
        internal static readonly string DOMAIN_TEXTBOX_ID = "EgnyteDomain_TextBox";
        internal static readonly string CLIENTID_TEXTBOX_ID = "EgnyteClientId_TextBox";
        internal static readonly string CLIENTSECRET_TEXTBOX_ID = "EgnyteClientSecret_TextBox";

        private System.Web.UI.WebControls.TextBox _domainTextBox;        
        private System.Web.UI.WebControls.TextBox _clientIdTextBox;
        private System.Web.UI.WebControls.TextBox _clientSecretTextBox;
        private System.Web.UI.WebControls.TextBox _authCodeTextBox;
        private System.Web.UI.WebControls.TextBox _accessTokenTextBox;
        private System.Web.UI.WebControls.Label _clientIdLabel;
        private System.Web.UI.WebControls.Label _clientSecretLabel;
        private System.Web.UI.WebControls.Label _accessTokenLabel;
        private System.Web.UI.WebControls.Label _authCodeLabel;
        private System.Web.UI.WebControls.Label _domainLabel;
        private System.Web.UI.WebControls.Button _authorizeButton;
        private System.Web.UI.WebControls.Button _getTokensButton;        

        /// <summary>
        /// Each initializer reads only its own settings from the configuration and fills its own
        /// fields; the constructor adds nothing to Controls until the last call.
        /// </summary>
        public EgnyteFetcherControl(EgnyteConfiguration egnyteConfiguration)
        {
            this.ID = "EgnyteFetcherControl";

            // The initializers must all run before PopulateCustomControl, which adds the fields as
            // children and would otherwise add null references.
            InitializeServerAddressControls(egnyteConfiguration);
            InitializeClientControls(egnyteConfiguration);
            InitializeAuthorizationControls(egnyteConfiguration);
            InitializeTokenControls(egnyteConfiguration);
            PopulateCustomControl();
        }

        private void InitializeServerAddressControls(EgnyteConfiguration egnyteConfiguration)
        {
            _domainLabel = new System.Web.UI.WebControls.Label
            {
                ID = "EgnyteDomain_Label",
                Text = "Egnyte Domain"
            };
            _domainLabel.CssClass = "label-wrapper";

            // The domain is HTML-encoded by AntiXssEncoder before being placed in Text.
            _domainTextBox = new System.Web.UI.WebControls.TextBox
            {
                ID = DOMAIN_TEXTBOX_ID,
                Text = AntiXssEncoder.HtmlEncode(egnyteConfiguration.Domain, false)
            };
            _domainTextBox.Attributes.Add("placeholder", "Add Egnyte Domain here...");
        }

        private void InitializeClientControls(EgnyteConfiguration egnyteConfiguration)
        {
            _clientIdLabel = new System.Web.UI.WebControls.Label
            {
                ID = "EgnyteClientId_Label",
                Text = "Client Id"
            };
            _clientIdLabel.Style.Add("display", "block");
            _clientIdLabel.CssClass = "label-wrapper";

            _clientIdTextBox = new System.Web.UI.WebControls.TextBox
            {
                ID = CLIENTID_TEXTBOX_ID                
            };
            _clientIdTextBox.Attributes.Add("placeholder", "Add Client Id here...");
            _clientIdTextBox.Style.Add("display", "block");            
            // The client id goes straight into the rendered value attribute, HTML-encoded first,
            // rather than into Text.
            _clientIdTextBox.Attributes["value"] = AntiXssEncoder.HtmlEncode(egnyteConfiguration.ClientId, false);


            _clientSecretLabel = new System.Web.UI.WebControls.Label
            {
                ID = "EgnyteClientSecret_Label",
                Text = "Client Secret"
            };
            _clientSecretLabel.Style.Add("display", "block");
            _clientSecretLabel.CssClass = "label-wrapper";

            // Password mode makes the browser mask the typed secret.
            _clientSecretTextBox = new System.Web.UI.WebControls.TextBox
            {
                ID = CLIENTSECRET_TEXTBOX_ID,
                TextMode = System.Web.UI.WebControls.TextBoxMode.Password
            };
            _clientSecretTextBox.Attributes.Add("placeholder", "Add Client Secret here...");
            _clientSecretTextBox.Style.Add("display", "block");
            // In Password mode the TextBox does not write Text into its rendered value attribute,
            // so this value is not shown in the browser.
            _clientSecretTextBox.Text = egnyteConfiguration.ClientSecret;
        }

        private void InitializeAuthorizationControls(EgnyteConfiguration egnyteConfiguration)
        {
            _authorizeButton = new System.Web.UI.WebControls.Button
            {
                ID = "Authorize_Button",
                Text = "Authorize"
            };

            _authorizeButton.Attributes.Add("onClick", "(function() {                " +
                "clientId = document.getElementById('" + CLIENTID_TEXTBOX_ID + "').value;" +
                "egnytedomain = document.getElementById('" + DOMAIN_TEXTBOX_ID + "').value;" +
                "redirectUri = 'https://' + egnytedomain + '/oauth';" +
                "authUrl = 'https://' + egnytedomain + '/puboauth/token?client_id=' + clientId + '&redirect_uri=https://' + egnytedomain + '/oauth&scope=Egnyte.filesystem%20Egnyte.user%20Egnyte.group%20Egnyte.permission&response_type=code';" +
                "document.getElementById('EgnyteAuthCode_Label').style.display = 'block';" +
                "document.getElementById('" + AUTH_CODE_TEXTBOX_ID + "').style.display = 'block';" +
                "document.getElementById('EgnyteAuthorize_BTN').style.display = 'block';" +
                "document.getElementById('EgnyteAccessToken_Label').style.display = 'none';" +
                "document.getElementById('" + ACCESS_TOKEN_TEXTBOX_ID + "').style.display = 'none';                " +
                "window.open(authUrl, '_blank');" +
           "})();return false;");

            // The code row starts hidden and is revealed only by the Authorize script, which finds
            // it by the literal ID EgnyteAuthCode_Label.
            _authCodeLabel = new System.Web.UI.WebControls.Label
            {
                ID = "EgnyteAuthCode_Label",
                Text = "Authorization Code"
            };
            _authCodeLabel.Style.Add("display", "none");
            _authCodeLabel.CssClass = "label-wrapper";

            _authCodeTextBox = new System.Web.UI.WebControls.TextBox
            {
                ID = AUTH_CODE_TEXTBOX_ID,                              
            };
            _authCodeTextBox.Attributes.Add("placeholder", "Add authorization code here...");
            // Hidden until Authorize is clicked; the scripts toggle display directly, so this
            // inline style is the starting state.
            _authCodeTextBox.Style.Add("display", "none");
            _authCodeTextBox.TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
            _authCodeTextBox.Text = egnyteConfiguration.AccessToken;
        }

        private void InitializeTokenControls(EgnyteConfiguration egnyteConfiguration)
        {
            // Starts hidden; the Authorize script shows it by the literal ID EgnyteAuthorize_BTN,
            // so this ID and that script must change together.
            _getTokensButton = new System.Web.UI.WebControls.Button
            {
                ID = "EgnyteAuthorize_BTN",
                Text = "Get Tokens"                
            };
            _getTokensButton.Style.Add("display", "none");
            _getTokensButton.Attributes.Add("onClick", "(function() {                                      " +
                "clientId = document.getElementById('" + CLIENTID_TEXTBOX_ID + "').value;" +
                "clientSecret = document.getElementById('" + CLIENTSECRET_TEXTBOX_ID + "').value;" +
                "egnytedomain = document.getElementById('" + DOMAIN_TEXTBOX_ID + "').value;" +
                "authorizationCode = document.getElementById('" + AUTH_CODE_TEXTBOX_ID + "').value;" +
                "redirectUri = 'https://' + egnytedomain + '/oauth';" +
                "state = 'clientid=' + clientId + '&clientsecret=' + clientSecret + '&domain=' + egnytedomain +'&redirecturl=' + redirectUri;" +
                "authUrl = window.location.protocol + '//' + window.location.host + '/Pages/Oauth.aspx?state=' + encodeURIComponent(state) + '&code=' + encodeURIComponent(authorizationCode) + '&authProvider=' + encodeURIComponent(redirectUri);" +
                "document.getElementById('" + AUTH_CODE_TEXTBOX_ID + "').value = '';" +
                "window.open(authUrl, '_blank');" +
                "document.getElementById('EgnyteAccessToken_Label').style.display = 'block';" +
                "document.getElementById('" + ACCESS_TOKEN_TEXTBOX_ID + "').style.display = 'block';                " +
           "})();return false;");

            // Hidden at first and shown by the Get Tokens script, and hidden again whenever
            // Authorize is clicked.
            _accessTokenLabel = new System.Web.UI.WebControls.Label
            {
                ID = "EgnyteAccessToken_Label",
                Text = "Access Token"
            };
            _accessTokenLabel.Style.Add("display", "none");
            _accessTokenLabel.CssClass = "label-wrapper";

            _accessTokenTextBox = new System.Web.UI.WebControls.TextBox
            {
                ID = ACCESS_TOKEN_TEXTBOX_ID,                
            };
            _accessTokenTextBox.Attributes.Add("placeholder", "Add Access Token here...");
            // The stored access token is assigned to Text, but in Password mode it is not rendered
            // as the input's value.
            _accessTokenTextBox.Text = egnyteConfiguration.AccessToken;
            _accessTokenTextBox.TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
            _accessTokenTextBox.Style.Add("display", "none");
        }

        /// <summary>
        /// Each field becomes a Panel with class row holding its label and an input-wrapper Panel
        /// around the input. The order of the Controls.Add calls sets the render order: domain,
        /// client id, secret, code, access token. The nested panels are local and are not kept in
        /// fields; only the leaf controls are referenced later.
        /// </summary>
        private void PopulateCustomControl()
        {
            var _domainLabelContainer = new System.Web.UI.WebControls.Panel();
            _domainLabelContainer.Attributes.Add("class", "row");
            _domainLabelContainer.Controls.Add(_domainLabel);
            var _egnyteDomainTextBoxWrapper = new System.Web.UI.WebControls.Panel();
            _egnyteDomainTextBoxWrapper.CssClass = "input-wrapper";
            _egnyteDomainTextBoxWrapper.Controls.Add(_domainTextBox);
            _domainLabelContainer.Controls.Add(_egnyteDomainTextBoxWrapper);
            Controls.Add(_domainLabelContainer);

            var _clientIdContainer = new System.Web.UI.WebControls.Panel();
            _clientIdContainer.Attributes.Add("class", "row");
            _clientIdContainer.Controls.Add(_clientIdLabel);
            var _clientIdTextBoxWrapper = new System.Web.UI.WebControls.Panel();
            _clientIdTextBoxWrapper.CssClass = "input-wrapper";
            _clientIdTextBoxWrapper.Controls.Add(_clientIdTextBox);
            _clientIdContainer.Controls.Add(_clientIdTextBoxWrapper);
            Controls.Add(_clientIdContainer);

            var _clientSecretContainer = new System.Web.UI.WebControls.Panel();
            _clientSecretContainer.Attributes.Add("class", "row");
            _clientSecretContainer.Controls.Add(_clientSecretLabel);
            var _clientSecretTextBoxWrapper = new System.Web.UI.WebControls.Panel();
            _clientSecretTextBoxWrapper.CssClass = "input-wrapper";            
            _clientSecretTextBoxWrapper.Controls.Add(_clientSecretTextBox);
            // The Authorize button renders beside the secret box, inside the same wrapper.
            _clientSecretTextBoxWrapper.Controls.Add(_authorizeButton);
            _clientSecretContainer.Controls.Add(_clientSecretTextBoxWrapper);
            Controls.Add(_clientSecretContainer);
            
            var _codeContainer = new System.Web.UI.WebControls.Panel();
            _codeContainer.Attributes.Add("class", "row");            
            _codeContainer.Controls.Add(_authCodeLabel);
            var _codeTextBoxWrapper = new System.Web.UI.WebControls.Panel();
            _codeTextBoxWrapper.CssClass = "input-wrapper";            
            // Get Tokens is added before the code box, so it renders ahead of it within the
            // wrapper.
            _codeTextBoxWrapper.Controls.Add(_getTokensButton);
            _codeTextBoxWrapper.Controls.Add(_authCodeTextBox);                        
            _codeContainer.Controls.Add(_codeTextBoxWrapper);
            Controls.Add(_codeContainer);

            var _accessTokenContainer = new System.Web.UI.WebControls.Panel();
            _accessTokenContainer.Attributes.Add("class", "row");
            _accessTokenContainer.Controls.Add(_accessTokenLabel);
            var _accessTokenTextBoxWrapper = new System.Web.UI.WebControls.Panel();
            _accessTokenTextBoxWrapper.CssClass = "input-wrapper";
            _accessTokenTextBoxWrapper.Controls.Add(_accessTokenTextBox);
            _accessTokenContainer.Controls.Add(_accessTokenTextBoxWrapper);
            Controls.Add(_accessTokenContainer);
        }
    }
}
