using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using SmartPreviewService.Fetchers.Authentication;

namespace RallaRen.Longitude.Federator.SearchWebApp
{
    public partial class OAuth : Page
    {
        /// <summary>
        /// Created per request on the first GET; a postback never reaches the factory, so this
        /// stays null there.
        /// </summary>
        private IAuthentication _authImpl;

        /// <summary>
        /// Only the first GET runs the token exchange; postbacks return early and leave the panels
        /// as rendered.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack) return;

            // use factory to create instance for the invoked fetcher
            _authImpl = FetcherAuthFactory.Create(System.Web.HttpContext.Current);

            // Ok we can go on...
            if (_authImpl?.HasErrors == false)
            {
                // request tokens
                OAuthTokenPair tokens = null;
                // A failed token request hides the info panel and shows the error text; the
                // message is HTML-encoded because the label renders raw markup.
                try
                {
                    tokens = _authImpl.DoTokensRequest();
                }
                catch (Exception ex)
                {
                    // hide auth information panel
                    authInfoPanel.Style.Add("display", "none");
                    errorLabel.Text = "<p>Ooops... something went wrong when requesting the authentication tokens.</p><p>" + System.Web.HttpUtility.HtmlEncode(ex.Message) + "</p>";
                    errorPanel.Style.Clear();
                }

                // Both tokens must be non-blank before the info panel is shown; a partial pair
                // leaves both panels as they were.
                if (tokens != null && !string.IsNullOrWhiteSpace(tokens.AccessToken) && !string.IsNullOrWhiteSpace(tokens.RefreshToken))
                {
                    // hide error panel
                    errorPanel.Style.Add("display", "none");
                    errorLabel.Text = "";

                    // show appropriate panel
                    authInfoPanel.Style.Clear();

                    // display the values here (since we are not calling this from a background service and they are completely isolated.
                    // The Fetchers are client applications that consume data from an API, so you must provide the method to display)
                    accessTokenTextBox.Text = tokens.AccessToken;
                    // Read-only multi-line boxes with fixed size let the user copy long tokens
                    // without editing them.
                    accessTokenTextBox.TextMode = TextBoxMode.MultiLine;
                    accessTokenTextBox.ReadOnly = true;
                    accessTokenTextBox.Style.Add("resize", "none");
                    accessTokenTextBox.Style.Add("width", "99%");
                    accessTokenTextBox.Style.Add("height", "250px");
                    refreshTokenTextBox.Text = tokens.RefreshToken;
                    refreshTokenTextBox.TextMode = TextBoxMode.MultiLine;
                    refreshTokenTextBox.ReadOnly = true;
                    refreshTokenTextBox.Style.Add("resize", "none");
                    refreshTokenTextBox.Style.Add("width", "99%");
                    refreshTokenTextBox.Style.Add("height", "250px");
                }
            }
            else
            {
                /// Authorization request failed
                /// display error information
                string error = _authImpl != null ? _authImpl.Error : string.Empty;
                // A null factory result falls into this branch too, with empty error and
                // description strings.
                string errorDescription = _authImpl != null ? _authImpl.ErrorDescription : string.Empty;

                // hide auth information panel
                authInfoPanel.Style.Add("display", "none");
                // Both values are HTML-encoded since the label text is emitted as markup.
                errorLabel.Text = "<p>Ooops... something went wrong when requesting the authentication code.</p><p>Error: " + System.Web.HttpUtility.HtmlEncode(error) + "</p><p>Error description: " + System.Web.HttpUtility.HtmlEncode(errorDescription) + "</p>";
                errorPanel.Style.Clear();
            }
        }
    }
}
