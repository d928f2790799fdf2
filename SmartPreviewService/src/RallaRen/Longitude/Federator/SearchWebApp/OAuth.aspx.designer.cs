namespace RallaRen.Longitude.Federator.SearchWebApp
{
    public partial class OAuth
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Panel errorPanel;

        protected global::System.Web.UI.WebControls.Label errorLabel;

        protected global::System.Web.UI.WebControls.Panel authInfoPanel;

        protected global::System.Web.UI.WebControls.Label fetcherNameLabel;

        protected global::System.Web.UI.WebControls.Label userNameLabel;

        protected global::System.Web.UI.WebControls.TextBox accessTokenTextBox;

        protected global::System.Web.UI.WebControls.TextBox refreshTokenTextBox;
    }
}
