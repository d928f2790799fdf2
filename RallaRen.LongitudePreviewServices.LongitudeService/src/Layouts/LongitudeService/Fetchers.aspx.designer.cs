namespace RallaRen.LongitudePreviewServices.LongitudeService.Layouts.LongitudeService
{
    public partial class Fetchers
    {
        protected global::Microsoft.SharePoint.WebControls.FormDigest FormDigest1;

        protected global::Microsoft.SharePoint.WebControls.SPGridView GridFetchers;

        protected global::Microsoft.SharePoint.WebControls.SPLinkButton SPLinkButton1;
    }
}
