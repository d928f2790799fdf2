using RallaRen.Library.DAL.Interface;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
    /// <summary>
    /// Interface Definition for Property Metadata Provider Factory
    /// </summary>
    public interface IPropertyMetadataProviderFactory
    {
	    /// <summary>
	    /// Create instance of an <see cref="IPropertyMetadataProvider"/> object
	    /// </summary>
	    IPropertyMetadataProvider CreatePropertyMetadataProvider(SearchServiceType searchServiceType);
    }
}
