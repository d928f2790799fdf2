namespace SmartPreviewService.Pages
{
    public partial class EditPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm EditForm;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl headerTitle;

        protected global::System.Web.UI.WebControls.TextBox nameTextBox;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl addingFecther;

        protected global::System.Web.UI.WebControls.TextBox assemblyTextBox;

        protected global::System.Web.UI.WebControls.TextBox classNameTextBox;

        protected global::System.Web.UI.WebControls.TextBox urlPrefixTextBox;

        protected global::System.Web.UI.HtmlControls.HtmlInputSubmit loadFetcherUI;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl CommonFetcherUI;

        protected global::System.Web.UI.WebControls.DropDownList authMode;

        protected global::System.Web.UI.WebControls.Label userLabel;

        protected global::System.Web.UI.WebControls.TextBox userTextBox;

        protected global::System.Web.UI.WebControls.Label passwordLabel;

        protected global::System.Web.UI.WebControls.TextBox passTextBox;

        protected global::System.Web.UI.WebControls.TextBox settingsTextBox;

        protected global::System.Web.UI.WebControls.Label msgEdit;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl CustomFetcherUI;

        protected global::System.Web.UI.HtmlControls.HtmlInputSubmit save;

        protected global::System.Web.UI.HtmlControls.HtmlInputSubmit cancel;

        protected global::System.Web.UI.WebControls.Label OperationStatus;
    }
}
