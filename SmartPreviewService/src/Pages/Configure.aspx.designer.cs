namespace SmartPreviewService.Pages
{
    public partial class Configure
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.WebControls.Label LCertificate;

        protected global::System.Web.UI.WebControls.Label msg;

        protected global::System.Web.UI.HtmlControls.HtmlInputText FUCertificate;

        protected global::System.Web.UI.WebControls.Button generateCertButton;

        protected global::System.Web.UI.WebControls.Label ExistingCertificate;

        protected global::System.Web.UI.WebControls.LinkButton downloadCertButton;

        protected global::System.Web.UI.WebControls.Label LDataBaseConnectionString;

        protected global::System.Web.UI.HtmlControls.HtmlInputText DataBaseConnectionString;

        protected global::System.Web.UI.WebControls.Label LPreviewGenerationServiceAddress;

        protected global::System.Web.UI.HtmlControls.HtmlInputText PreviewGenerationServiceAddress;

        protected global::System.Web.UI.WebControls.GridView GridViewOfFetchers;

        protected global::System.Web.UI.WebControls.Button loadCertificate;

        protected global::System.Web.UI.WebControls.Label OperationStatus;
    }
}
