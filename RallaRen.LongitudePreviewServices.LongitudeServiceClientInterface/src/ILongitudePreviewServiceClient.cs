/*
 * Declares the calls a client makes to the preview service application. They cover downloading
 * document packages, pages, thumbnails, properties and files, tracking actions and queuing
 * background generation, and reading and publishing reviews. They also cover building, tagging,
 * reordering, cleaning and exporting a research notebook, and looking up index metadata, preview
 * statuses and the search service type. Only signatures are declared here, so every result, error
 * and side effect comes from the implementing class.
 */
using System.Collections.Generic;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.Entities;

namespace RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface
{
    /// <summary>
    /// The client side of the Longitude preview service application: the viewer's and the
    /// workspace's calls, answered by the service's DocumentViewerServiceImpl.
    /// </summary>
    public interface ILongitudePreviewServiceClient
    {
        DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData excludePreviewVersion);
        DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds);
        void QueuedGeneration(string queuedData);
        void TrackAction(ActionData action);
        List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties);
        string GetItemsPreviewExist(string[] documentUris);
        byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension);
        List<ReviewData> GetReviews(string documentUri);
        ReviewData PublishReview(string documentUri, PublishReviewData data);
        List<NotebookPageData> GetResearchNotebook(string searchTag);
        NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string previewGenServiceUrl);
        NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID);
        void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList);
        string GetTagsOfResearchNotebook(NotebookPageKeyData pageID);
        List<ResearchNotebookTagInfo> GetAvailableTags();
        void DeletePageFromResearchNotebook(NotebookPageKeyData pageID);
        void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys);
        void CleanResearchNotebook();
        string ExportResearchNotebookToZip(string selectedWorkspaceItems);
        string ExportResearchNotebookToWord(string selectedWorkspaceItems);
        string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems);
        string ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string selectedWorkspaceItems);
        byte[] DownloadFile(string token);
        IndexMetadata GetIndexMetadata(string documentUri);
        /// <summary>
        /// Takes the same list type that IPreviewStatusHelper.GetPreviewsStatuses takes and returns
        /// the same string-to-ActionType map, so a call can be handed straight to that helper.
        /// </summary>
        Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation);
        SearchServiceType GetSearchServiceType();
    }
}
