/*
 * Declares the viewer's web operations. Most of them answer with a ServerResult, so a caller
 * checks its ErrorData before using ResultData. IsPreviewEnabled returns a plain string,
 * GetThumbnail raw bytes, and QueuedGeneration nothing. Documents are addressed by a URI or id,
 * and a page within one by the LuceneDocumentId of a child document plus a page number, the same
 * values that DocumentData and NotebookPageKeyData carry.
 */
using System.Collections.Generic;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;

namespace RallaRen.DocumentPreview.Common.WebServices
{
    /// <summary>The viewer's web service: documents, pages, reviews, research notebook, exports.</summary>
    public interface IDocumentViewerService
    {
        string IsPreviewEnabled(string userAgent);
        ServerResult<DocumentPackageData> DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData existingPreviewVersion);
        /// <summary>
        /// The returned DocumentPageData lists both RequestedResources and RequiredResourceIds;
        /// existingResourceIds is the caller's list of ids it passes in.
        /// </summary>
        ServerResult<DocumentPageData> DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds);
        ServerResult<string> TrackAction(ActionData action);
        void QueuedGeneration(string queuedData);
        byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension);
        ServerResult<ReviewData> PublishReview(string documentId, PublishReviewData data);
        ServerResult<List<ReviewData>> GetReviews(string documentId);
        ServerResult<List<NotebookPageData>> GetResearchNotebook(string searchTag);
        ServerResult<NotebookPageData> AddPageToResearchNotebook(NotebookPageKeyData pageID);
        ServerResult<string> AddTagsToResearchNotebook(NotebookPageKeyData pageId, string tagsList);
        ServerResult<string> GetTagsOfResearchNotebook(NotebookPageKeyData pageId);
        ServerResult<string> DeletePageFromResearchNotebook(NotebookPageKeyData pageID);
        ServerResult<string> ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pages);
        ServerResult<string> CleanResearchNotebook();
        ServerResult<string> ExportResearchNotebookToZip(string selectedWorkspaceItems);
        ServerResult<string> ExportResearchNotebookToWord(string selectedWorkspaceItems);
        ServerResult<string> ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems);
        /// <summary>
        /// Of the export operations, only this one also takes a template URI and the document
        /// property names.
        /// </summary>
        ServerResult<string> ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string selectedWorkspaceItems);
        ServerResult<byte[]> DownloadFile(string token);
    }
}
