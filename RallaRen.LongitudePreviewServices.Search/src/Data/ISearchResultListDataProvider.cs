/*
 * Declares contracts for building a download proxy URL for an item and locating a document's image
 * URL.
 */
using RallaRen.LongitudePreviewServices.Search.DataAccess;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    public interface IDownloadProxyUrlBuilder
    {
        string BuildUrlForItem(EnhancedItem item);
    }

    public interface IImageUrlLocator
    {
        string ImageUrlFor(EnhancedDocument d);
    }
}
