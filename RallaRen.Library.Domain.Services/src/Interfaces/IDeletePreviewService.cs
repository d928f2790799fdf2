/*
 * Contract for deleting previews one at a time or in batches, and for marking them deleted. String
 * results are readable notification text.
 */
using System.Collections.Generic;
using RallaRen.Library.ConfigurationStorageDAL.Business;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IDeletePreviewService
    {
        string DeletePreviewByUrl(string documentUrl, bool deleteProcessedDocument, bool deleteReviews);

        string DeletePreviewFromPreviewCache(string documentUri);

        string DeletePreviewFromPreviewCache(ProcessedDocument document);

        bool MarkPreviewsAsDeleted(string documentUrl, byte[] hash, out string message);

        string DeletePreviewsFromPreviewCache(List<string> urls);
    }
}
