/*
 * Declares fields of two partial classes: Preview holds a document package and a preview version,
 * and PreviewProviderClient holds its own preview version.
 */
using RallaRen.DocumentPreview.WebServices.DTO;

namespace SmartPreviewService.Providers
{
    public partial class Preview
    {
        private DocumentPackageData _document;
        private PreviewVersionData _previewVersion;
    }

    internal partial class PreviewProviderClient
    {
        private PreviewVersionData _previewVersion;
    }
}
