namespace RallaRen.LongitudePreviewServices.LongitudeService.ADMIN.AdaptivPreview
{
    public partial class ManageServiceApplication
    {
        protected global::System.Web.UI.WebControls.ValidationSummary ValidationSummary;

        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox ServiceApplicationNameTextBox;

        protected global::Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator ServiceApplicationNameValidator;

        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox PreviewGenerationUrlTextBox;

        protected global::Microsoft.SharePoint.WebControls.InputFormCustomValidator PreviewGeneratorValidator;

        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox DatabaseServerTextBox;

        protected global::Microsoft.SharePoint.WebControls.SPLinkButton idAdvancedLink;

        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox DatabaseNameTextBox;

        protected global::Microsoft.SharePoint.WebControls.InputFormCustomValidator DatabaseNameCustomValidator;

        protected global::System.Web.UI.UserControl advancedDatabase;

        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox DatabaseConnectionStringTextBox;

        protected global::Microsoft.SharePoint.WebControls.InputFormCustomValidator DatabaseCStringAdvancedCustomValidator;

        protected global::System.Web.UI.UserControl FetchersConf;

        protected global::Microsoft.SharePoint.WebControls.SPLinkButton lnkFetchers;

        protected global::System.Web.UI.WebControls.Button OkButton;
    }
}
