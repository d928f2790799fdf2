/*
 * Contract for getting a document's status and references from a search request.
 */
using RallaRen.Longitude.PreviewChecker.BLL.Entities;

namespace RallaRen.Longitude.PreviewChecker.BLL
{
    public interface IPreviewChecker
    {
        DocumentSearchResult GetDocumentStatus(DocumentSearchRequest request);
    }
}
