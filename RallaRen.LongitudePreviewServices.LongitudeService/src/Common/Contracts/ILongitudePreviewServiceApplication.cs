/*
 * Declares the operations the service application exposes over WCF. The same interface is used by
 * the service and by LongitudePreviewServiceClient, which builds its channels from it, and WCF
 * names the operations after these methods. Every operation declares LongitudePreviewServiceFault
 * as its fault, so a failure reaches the client as a FaultException of that type. Four operations
 * take the proxy name: DownloadDocument, GetDocumentProperties, GetItemsPreviewExist and
 * ExportResearchNotebookToExcel.
 */
using System.Collections.Generic;
using System.ServiceModel;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.Entities;

namespace RallaRen.LongitudePreviewServices.Common.Contracts
{
	/// <summary>
	/// The WCF contract of the Smart Previews service application (SmartPreviewsService.svc): the
	/// operations of ILongitudePreviewServiceClient, with the calling application proxy's name where
	/// the service needs it, and the fetcher check used by the layouts pages.
	/// </summary>
	[ServiceContract]
	public interface ILongitudePreviewServiceApplication
	{
		/// <summary>
		/// The proxy name comes last, after the arguments of the client's DownloadDocument.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData excludePreviewVersion, string applicationProxyName);
		/// <summary>
		/// Takes no proxy name; existingResourceIds is passed straight through from the caller.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds);
		/// <summary>
		/// The queued work is sent as a single string and nothing is returned.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void QueuedGeneration(string queuedData);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void TrackAction(ActionData action);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties, string applicationProxyName);
		/// <summary>
		/// Takes a batch of document URIs in one call and answers with a single string.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string GetItemsPreviewExist(string[] documentUris, string applicationProxyName);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		List<ReviewData> GetReviews(string documentUri);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		ReviewData PublishReview(string documentUri, PublishReviewData data);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		List<NotebookPageData> GetResearchNotebook(string searchTag);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string previewGenServiceUrl);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string GetTagsOfResearchNotebook(NotebookPageKeyData pageID);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		List<ResearchNotebookTagInfo> GetAvailableTags();
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void DeletePageFromResearchNotebook(NotebookPageKeyData pageID);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		void CleanResearchNotebook();
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string ExportResearchNotebookToZip(string selectedWorkspaceItems);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string ExportResearchNotebookToWord(string selectedWorkspaceItems);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems);
		/// <summary>
		/// The proxy name sits third, between documentProperties and selectedWorkspaceItems, and
		/// callers of this interface must pass it in that place.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		string ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string applicationProxyName, string selectedWorkspaceItems);
		/// <summary>
		/// Returns a file as raw bytes, looked up by its token string.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		byte[] DownloadFile(string token);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		IndexMetadata GetIndexMetadata(string documentUri);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation);
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		SearchServiceType GetSearchServiceType();
		/// <summary>
		/// Used by the layouts pages; LongitudePreviewServiceClient offers no wrapper for it.
		/// </summary>
		[OperationContract, FaultContract(typeof(LongitudePreviewServiceFault))]
		bool IsClassExist(string className, string assemblyName);
	}
}
