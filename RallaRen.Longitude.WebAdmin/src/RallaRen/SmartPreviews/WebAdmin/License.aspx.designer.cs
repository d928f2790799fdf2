namespace RallaRen.SmartPreviews.WebAdmin
{
    public partial class License
    {
        protected global::System.Web.UI.WebControls.FileUpload FileUploadLicense;

        protected global::System.Web.UI.WebControls.Button UpdateButton;

        protected global::System.Web.UI.WebControls.Button RemoveButton;
    }
}
