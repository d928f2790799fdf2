/*
 * Builds a server control that renders ten labelled text fields for the fetcher's settings, each
 * prefilled from a SinequaConfiguration. The constructor first creates every label and text box
 * with fixed IDs and current values. It then wraps each pair in a row panel and adds the rows in
 * display order. The text box IDs live in internal constants, which makes the same names available
 * elsewhere in the assembly. The two password fields are prefilled through their value attribute,
 * because password text boxes do not render Text.
 */
using System.Web.Security.AntiXss;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SmartPreviewService.Fetchers.Sinequa
{
    public class SinequaFetcherControl : Control
    {
        /// <summary>
        /// Each constant is the ID of exactly one text box built in InitializeControls; the label
        /// IDs are literals there instead.
        /// </summary>
        internal static readonly string SINEQUA_URL_TEXTBOX_ID = "SinequaURL_TextBox";
        internal static readonly string NTLM_USERNAME_TEXTBOX_ID = "SinequaNTLMUsername_TextBox";
        internal static readonly string NTLM_PASSWORD_TEXTBOX_ID = "SinequaNTLMPassword_TextBox";
        internal static readonly string API_DOMAIN_TEXTBOX_ID = "SinequaAPIDomain_TextBox";
        internal static readonly string API_USERNAME_TEXTBOX_ID = "SinequaAPIUsername_TextBox";
        internal static readonly string API_PASSWORD_TEXTBOX_ID = "SinequaAPIPassword_TextBox";
        internal static readonly string PROFILE_NAME_TEXTBOX_ID = "SinequaProfileName_TextBox";
        internal static readonly string DOC_URL_PROP_NAME_TEXTBOX_ID = "DocUrlPropName_TextBox";
        internal static readonly string PROPS_TO_INCLUDE_TEXTBOX_ID = "PropsToInclude_TextBox";
        internal static readonly string XSL_PATH_TEXTBOX_ID = "SinequaXslPath_TextBox";

        /// <summary>
        /// These stay null until InitializeControls has run, and PopulateCustomControl places them
        /// in the control tree.
        /// </summary>
        private TextBox _sinequaUrlTextBox;
        private TextBox _ntlmUsernameTextBox;
        private TextBox _ntlmPasswordTextBox;
        private TextBox _apiDomainTextBox;
        private TextBox _apiUsernameTextBox;
        private TextBox _apiPasswordTextBox;
        private TextBox _profileNameTextBox;
        private TextBox _xslPathTextBox;
        private TextBox _docIdPropNameTextBox;
        private TextBox _propsToIncludeTextBox;

        /// <summary>
        /// Each label belongs to the text box of the same setting and sits before it in its row.
        /// </summary>
        private Label _sinequaUrlLabel;
        private Label _ntlmUsernameLabel;
        private Label _ntlmPasswordLabel;
        private Label _apiDomainLabel;
        private Label _apiUsernameLabel;
        private Label _apiPasswordLabel;
        private Label _profileNameLabel;
        private Label _xslPathLabel;
        private Label _docIdPropNameLabel;
        private Label _propsToIncludeLabel;

        /// <summary>
        /// The order matters: PopulateCustomControl adds the fields built by InitializeControls,
        /// and adding a field that is still null would throw.
        /// </summary>
        public SinequaFetcherControl(SinequaConfiguration sinequaSettings)
        {
            ID = "SinequaFetcherControl";
            InitializeControls(sinequaSettings);
            PopulateCustomControl();
        }

        /// <summary>
        /// Builds each label and text box pair and copies the current setting into the box. Every
        /// label gets the label-wrapper CSS class. Nothing is added to the control tree here.
        /// </summary>
        private void InitializeControls(SinequaConfiguration sinequaSettings)
        {
            _sinequaUrlLabel = new Label() { ID = "SinequaURL_Label", Text = "Sinequa URL" };
            _sinequaUrlLabel.CssClass = "label-wrapper";
            _sinequaUrlTextBox = new TextBox() { ID = SINEQUA_URL_TEXTBOX_ID, Text = AntiXssEncoder.HtmlEncode(sinequaSettings.SinequaUrl, false) };
            _sinequaUrlTextBox.Text = sinequaSettings.SinequaUrl;

            _ntlmUsernameLabel = new Label() { ID = "SinequaNTLMUsername_Label", Text = "NTLM Username" };
            _ntlmUsernameLabel.CssClass = "label-wrapper";
            _ntlmUsernameTextBox = new TextBox() { ID = NTLM_USERNAME_TEXTBOX_ID };
            // Plain text boxes are filled through Text, which renders as the input's value.
            _ntlmUsernameTextBox.Text = sinequaSettings.NTLMUsername;

            _ntlmPasswordLabel = new Label() { ID = "SinequaNTLMPassword_Label", Text = "NTLM Password" };
            _ntlmPasswordLabel.CssClass = "label-wrapper";
            // TextMode Password renders a password input whose Text is not written into the page.
            // The stored value is therefore placed in the value attribute to prefill the field.
            _ntlmPasswordTextBox = new TextBox { ID = NTLM_PASSWORD_TEXTBOX_ID, TextMode = TextBoxMode.Password };
            _ntlmPasswordTextBox.Attributes["value"] = sinequaSettings.NTLMPassword;

            _apiDomainLabel = new Label() { ID = "SinequaAPIDomain_Label", Text = "API Domain" };
            _apiDomainLabel.CssClass = "label-wrapper";
            _apiDomainTextBox = new TextBox() { ID = API_DOMAIN_TEXTBOX_ID };
            _apiDomainTextBox.Text = sinequaSettings.APIDomain;

            _apiUsernameLabel = new Label() { ID = "SinequaAPIUsername_Label", Text = "API Username" };
            _apiUsernameLabel.CssClass = "label-wrapper";
            _apiUsernameTextBox = new TextBox() { ID = API_USERNAME_TEXTBOX_ID };
            _apiUsernameTextBox.Text = sinequaSettings.APIUsername;

            _apiPasswordLabel = new Label() { ID = "SinequaAPIPassword_Label", Text = "API Password" };
            _apiPasswordLabel.CssClass = "label-wrapper";
            // Prefilled the same way as the NTLM password field.
            _apiPasswordTextBox = new TextBox { ID = API_PASSWORD_TEXTBOX_ID, TextMode = TextBoxMode.Password };
            _apiPasswordTextBox.Attributes["value"] = sinequaSettings.APIPassword;

            // The profile value is shown to the user under the label "Collection name".
            _profileNameLabel = new Label() { ID = "SinequaProfileName_Label", Text = "Collection name" };
            _profileNameLabel.CssClass = "label-wrapper";
            _profileNameTextBox = new TextBox() { ID = PROFILE_NAME_TEXTBOX_ID };
            _profileNameTextBox.Text = sinequaSettings.ProfileName;

            _docIdPropNameLabel = new Label() { ID = "ObjectIDPropName_Label", Text = "Document ID Property Name" };
            _docIdPropNameLabel.CssClass = "label-wrapper";
            // This box holds DocUrlPropertyName, shown under the label "Document ID Property
            // Name".
            _docIdPropNameTextBox = new TextBox() { ID = DOC_URL_PROP_NAME_TEXTBOX_ID };
            _docIdPropNameTextBox.Text = sinequaSettings.DocUrlPropertyName;

            _propsToIncludeLabel = new Label() { ID = "PropsToInclude_Label", Text = "Properties to include in Preview HTML" };
            _propsToIncludeLabel.CssClass = "label-wrapper";
            _propsToIncludeTextBox = new TextBox() { ID = PROPS_TO_INCLUDE_TEXTBOX_ID };
            // The list is flattened into one comma-separated string: Title and Author become
            // "Title,Author". An empty list gives an empty box, and a null one makes string.Join
            // throw.
            _propsToIncludeTextBox.Text = string.Join(",", sinequaSettings.PropsToInclude);

            _xslPathLabel = new Label() { ID = "SinequaXslPath_Label", Text = "XSLT style sheet path" };
            _xslPathLabel.CssClass = "label-wrapper";
            _xslPathTextBox = new TextBox() { ID = XSL_PATH_TEXTBOX_ID };
            _xslPathTextBox.Text = sinequaSettings.XslPath;
        }

        /// <summary>
        /// Lays the fields out as ten rows: URL, then NTLM username and password, then API domain,
        /// username and password, then collection name, document ID property, properties to include
        /// and XSLT path. Each row is a panel with class row that holds the label, followed by an
        /// input-wrapper panel around the text box. Rows render in the order they are added.
        /// </summary>
        private void PopulateCustomControl()
        {
            // this row is used for configuration of Sinequa Url
            Panel sinequaUrlRow = new Panel();
            // Attributes.Add writes the class attribute directly; the wrappers below get the same
            // result through CssClass.
            sinequaUrlRow.Attributes.Add("class", "row");

            sinequaUrlRow.Controls.Add(_sinequaUrlLabel);
           
            // Gives the text box its own container with class input-wrapper, apart from the label.
            Panel sinequaUrlInputWrapper = new Panel();
            sinequaUrlInputWrapper.CssClass = "input-wrapper";

            sinequaUrlInputWrapper.Controls.Add(_sinequaUrlTextBox);
            sinequaUrlRow.Controls.Add(sinequaUrlInputWrapper);

            // Each row goes straight onto this control's Controls, so the rows become siblings in
            // the rendered output.
            Controls.Add(sinequaUrlRow);

            // this row is used for NTLM username of Sinequa server.
            Panel ntlmUsernameRow = new Panel();
            ntlmUsernameRow.Attributes.Add("class", "row");

            ntlmUsernameRow.Controls.Add(_ntlmUsernameLabel);

            Panel ntlmUsernameInputWrapper = new Panel();
            ntlmUsernameInputWrapper.CssClass = "input-wrapper";

            ntlmUsernameInputWrapper.Controls.Add(_ntlmUsernameTextBox);
            ntlmUsernameRow.Controls.Add(ntlmUsernameInputWrapper);

            Controls.Add(ntlmUsernameRow);


            // this row is used for NTLM password of Sinequa server.
            Panel ntlmPasswordRow = new Panel();
            ntlmPasswordRow.Attributes.Add("class", "row");

            ntlmPasswordRow.Controls.Add(_ntlmPasswordLabel);

            Panel ntlmPasswordInputWrapper = new Panel();
            ntlmPasswordInputWrapper.CssClass = "input-wrapper";

            ntlmPasswordInputWrapper.Controls.Add(_ntlmPasswordTextBox);
            ntlmPasswordRow.Controls.Add(ntlmPasswordInputWrapper);

            Controls.Add(ntlmPasswordRow);

            // this row is used for Api domain.
            Panel apiDomainRow = new Panel();
            apiDomainRow.Attributes.Add("class", "row");

            apiDomainRow.Controls.Add(_apiDomainLabel);

            Panel apiDomainInputWrapper = new Panel();
            apiDomainInputWrapper.CssClass = "input-wrapper";

            apiDomainInputWrapper.Controls.Add(_apiDomainTextBox);
            apiDomainRow.Controls.Add(apiDomainInputWrapper);

            Controls.Add(apiDomainRow);

            // this row is used for Api username.
            Panel apiUsernameRow = new Panel();
            apiUsernameRow.Attributes.Add("class", "row");

            apiUsernameRow.Controls.Add(_apiUsernameLabel);

            Panel apiUsernameInputWrapper = new Panel();
            apiUsernameInputWrapper.CssClass = "input-wrapper";

            apiUsernameInputWrapper.Controls.Add(_apiUsernameTextBox);
            apiUsernameRow.Controls.Add(apiUsernameInputWrapper);

            Controls.Add(apiUsernameRow);

            // this row is used for Api password.
            Panel apiPasswordRow = new Panel();
            apiPasswordRow.Attributes.Add("class", "row");

            apiPasswordRow.Controls.Add(_apiPasswordLabel);

            Panel apiPasswordInputWrapper = new Panel();
            apiPasswordInputWrapper.CssClass = "input-wrapper";

            apiPasswordInputWrapper.Controls.Add(_apiPasswordTextBox);
            apiPasswordRow.Controls.Add(apiPasswordInputWrapper);

            Controls.Add(apiPasswordRow);

            // this row is used for Profile name.
            Panel profileNameRow = new Panel();
            profileNameRow.Attributes.Add("class", "row");

            profileNameRow.Controls.Add(_profileNameLabel);

            Panel profileNameInputWrapper = new Panel();
            profileNameInputWrapper.CssClass = "input-wrapper";

            profileNameInputWrapper.Controls.Add(_profileNameTextBox);
            profileNameRow.Controls.Add(profileNameInputWrapper);

            Controls.Add(profileNameRow);

            // this row is where the UNIQUE_ID property is defined.
            Panel uniqueIdPropRow = new Panel();
            uniqueIdPropRow.Attributes.Add("class", "row");

            uniqueIdPropRow.Controls.Add(_docIdPropNameLabel);

            Panel uniqueIdPropInputWrapper = new Panel();
            uniqueIdPropInputWrapper.CssClass = "input-wrapper";

            uniqueIdPropInputWrapper.Controls.Add(_docIdPropNameTextBox);
            uniqueIdPropRow.Controls.Add(uniqueIdPropInputWrapper);

            // This row holds the text box that shows DocUrlPropertyName.
            Controls.Add(uniqueIdPropRow);

            // this row is where the properties to be included in the preview HTML page are defined.
            Panel propsToIncludeRow = new Panel();
            propsToIncludeRow.Attributes.Add("class", "row");

            propsToIncludeRow.Controls.Add(_propsToIncludeLabel);

            Panel propsToIncludeInputWrapper = new Panel();
            propsToIncludeInputWrapper.CssClass = "input-wrapper";

            propsToIncludeInputWrapper.Controls.Add(_propsToIncludeTextBox);
            propsToIncludeRow.Controls.Add(propsToIncludeInputWrapper);

            // The box in this row shows the comma-joined list built in InitializeControls.
            Controls.Add(propsToIncludeRow);

            // this row is where the XSLT style sheet path is defined.
            Panel xslPathRow = new Panel();
            xslPathRow.Attributes.Add("class", "row");

            xslPathRow.Controls.Add(_xslPathLabel);

            Panel xslPathInputWrapper = new Panel();
            xslPathInputWrapper.CssClass = "input-wrapper";

            xslPathInputWrapper.Controls.Add(_xslPathTextBox);
            xslPathRow.Controls.Add(xslPathInputWrapper);

            // The XSLT path row is added last, so it renders at the bottom.
            Controls.Add(xslPathRow);
        }
    }
}
