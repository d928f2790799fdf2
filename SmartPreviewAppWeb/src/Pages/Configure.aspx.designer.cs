namespace SmartPreviewAppWeb.Pages
{
    public partial class Configure
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.WebControls.Panel PContent;

        protected global::System.Web.UI.WebControls.Label LServiceAddress;

        protected global::System.Web.UI.WebControls.TextBox TServiceAddress;

        protected global::System.Web.UI.WebControls.Label LSourceName;

        protected global::System.Web.UI.WebControls.TextBox TSourceName;

        protected global::System.Web.UI.WebControls.Label LServiceLevel;

        protected global::System.Web.UI.WebControls.DropDownList DDLevel;

        protected global::System.Web.UI.WebControls.Label LPublicIPs;

        protected global::System.Web.UI.WebControls.TextBox TIPRanges;

        protected global::System.Web.UI.WebControls.ValidationSummary VS1;

        protected global::System.Web.UI.WebControls.Label LCertificate;

        protected global::System.Web.UI.WebControls.FileUpload FUCertificate;

        protected global::System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;

        protected global::System.Web.UI.WebControls.Label ExistingCertificate;

        protected global::System.Web.UI.WebControls.Label LRedisConnectionString;

        protected global::System.Web.UI.WebControls.TextBox TRedisConnectionString;

        protected global::System.Web.UI.WebControls.Button BSaveSettings;

        protected global::System.Web.UI.WebControls.Label OperationStatus;

        protected global::System.Web.UI.WebControls.Panel PError;

        protected global::System.Web.UI.WebControls.Label LError;
    }
}
