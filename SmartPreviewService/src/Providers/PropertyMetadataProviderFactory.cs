/*
 * Factory that ignores the requested search service type and returns a new
 * O365PropertyMetadataProvider on every call.
 */
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.Library.DAL.Interface;

namespace SmartPreviewService.Providers
{
    public class PropertyMetadataProviderFactory : IPropertyMetadataProviderFactory
    {
        #region IPropertyMetadataProviderFactory Members

        /// <summary>
        /// Every searchServiceType value gets the same provider kind.
        /// </summary>
        public IPropertyMetadataProvider CreatePropertyMetadataProvider(SearchServiceType searchServiceType)
        {
            return new O365PropertyMetadataProvider();
        }

        #endregion
    }
}
