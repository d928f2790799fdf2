using RallaRen.PreviewConsumption.Common;

namespace SmartPreviewService.Providers
{
    /// <summary>
    /// The preview provider that the unity section hands to the preview consumption manager: one
    /// Preview per document, fetched and converted through the preview service implementation.
    /// </summary>
    public class PreviewProvider : IPreviewProvider
    {
        public IPreview GetPreviewForDocument(string documentId, int docIndex)
        {
            return new Preview(documentId, docIndex, new PreviewProviderClient());
        }
    }
}
