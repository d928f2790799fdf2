using System.Web.UI;
using System.Web.UI.WebControls;

namespace SmartPreviewService.Fetchers.SmartKnowledge
{
    /// <summary>
    /// The SmartKnowledge settings panel: one label and text box row per setting, and an Authorize
    /// button that signs in at Azure AD and comes back to Pages/OAuth.aspx with the code.
    /// </summary>
    public class SmartKnowledgeFetcherControl : Control
    {
        internal static readonly string SMARTHUB_ADDRESS_ID_TEXTBOX = "SmartHubAddress_TextBox";
        internal static readonly string MS_LOGINENDPOINT_TEXTBOX = "SmartKnowledgeMSLoginEndpoint_TextBox";
        internal static readonly string TENANT_ID_TEXTBOX = "SmartKnowledgeTenantId_TextBox";
        internal static readonly string CLIENT_ID_TEXTBOX = "SmartKnowledgeClientId_TextBox";
        internal static readonly string CLIENT_SECRET_TEXTBOX = "SmartKnowledgeClientSecret_TextBox";
        internal static readonly string ACCESS_TOKEN_TEXTBOX_ID = "SmartKnowledgeAccessToken_TextBox";
        internal static readonly string REFRESH_TOKEN_TEXTBOX_ID = "SmartKnowledgeRefreshToken_TextBox";
        internal static readonly string SCOPE_ID_TEXTBOX = "SmartKnowledgeScope_TextBox";

        public SmartKnowledgeFetcherControl(SmartKnowledgeFetcherUISettings settings)
        {
            ID = "SmartKnowledgeFetcherControl";

            AddRow("SmartHub Address", SMARTHUB_ADDRESS_ID_TEXTBOX, settings.SmartHubAddress, false);
            AddRow("Microsoft Login Endpoint", MS_LOGINENDPOINT_TEXTBOX, settings.MSLoginEndpoint, false);
            AddRow("Tenant Id", TENANT_ID_TEXTBOX, settings.TenantId, false);
            AddRow("Client Id", CLIENT_ID_TEXTBOX, settings.ClientId, false);
            var secretRow = AddRow("Client Secret", CLIENT_SECRET_TEXTBOX, settings.ClientSecret, true);
            AddRow("Scope", SCOPE_ID_TEXTBOX, settings.Scope, false);
            AddRow("Access Token", ACCESS_TOKEN_TEXTBOX_ID, settings.AccessToken, true);
            AddRow("Refresh Token", REFRESH_TOKEN_TEXTBOX_ID, settings.RefreshToken, true);

            // The state carries what OAuth.aspx needs to redeem the code; "fetcher=SmartKnowledge"
            // makes FetcherAuthFactory pick the Azure AD authentication. "return false" prevents a postback.
            var authorizeButton = new Button { ID = "SmartKnowledgeAuthorize_Button", Text = "Authorize" };
            authorizeButton.Attributes.Add("onClick",
                $@"(function() {{
                loginEndpoint = document.getElementById('{MS_LOGINENDPOINT_TEXTBOX}').value.replace(/\/+$/, '');
                tenantId = document.getElementById('{TENANT_ID_TEXTBOX}').value;
                clientId = document.getElementById('{CLIENT_ID_TEXTBOX}').value;
                clientSecret = document.getElementById('{CLIENT_SECRET_TEXTBOX}').value;
                scope = document.getElementById('{SCOPE_ID_TEXTBOX}').value;
                redirectUrl = window.location.protocol + '//' + window.location.host + '/Pages/OAuth.aspx';
                state = 'clientid=' + clientId + '&clientsecret=' + clientSecret + '&redirecturl=' + redirectUrl + '&tokensUrl=' + loginEndpoint + '&tenantid=' + tenantId + '&scope=' + scope + '&fetcher=SmartKnowledge';
                authUrl = loginEndpoint + '/' + tenantId + '/oauth2/v2.0/authorize?response_type=code&client_id=' + encodeURIComponent(clientId) +
                    '&scope=' + encodeURIComponent(scope + ' offline_access') + '&redirect_uri=' + encodeURIComponent(redirectUrl) + '&state=' + encodeURIComponent(state);
                window.open(authUrl, '_blank');
           }})();return false;");
            secretRow.Controls.Add(authorizeButton);
        }

        /// <summary>
        /// Adds a "row" panel with the label and an "input-wrapper" panel holding the text box, and
        /// returns the wrapper. A password box takes its value as Text, which it does not render,
        /// so a stored secret stays off the page; ExtractSettings keeps it when the box comes back empty.
        /// </summary>
        private Panel AddRow(string labelText, string textBoxId, string value, bool password)
        {
            var row = new Panel();
            row.Attributes.Add("class", "row");
            row.Controls.Add(new Label { ID = textBoxId.Replace("_TextBox", "_Label"), Text = labelText, CssClass = "label-wrapper" });

            var textBox = new TextBox { ID = textBoxId };
            if (password)
            {
                textBox.TextMode = TextBoxMode.Password;
                textBox.Text = value;
            }
            else
            {
                textBox.Text = value;
            }

            var inputWrapper = new Panel { CssClass = "input-wrapper" };
            inputWrapper.Controls.Add(textBox);
            row.Controls.Add(inputWrapper);
            Controls.Add(row);
            return inputWrapper;
        }
    }
}
