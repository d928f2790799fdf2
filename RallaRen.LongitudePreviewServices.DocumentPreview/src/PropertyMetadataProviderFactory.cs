/*
 * Selects the metadata provider for a search service type: Fast yields
 * FastPropertyMetadataProvider, and every other value falls through to
 * SharePointPropertyMetadataProvider.
 */
using RallaRen.Library.DAL.Interface;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public class PropertyMetadataProviderFactory : IPropertyMetadataProviderFactory
    {
        public IPropertyMetadataProvider CreatePropertyMetadataProvider(SearchServiceType searchServiceType)
        {
            if (searchServiceType == SearchServiceType.Fast)
                return new FastPropertyMetadataProvider();
            return new SharePointPropertyMetadataProvider();
        }
    }
}
