/*
 * Declares the WCF REST contract for the document viewer. Each POST operation takes a callback
 * name and its paths and indexes from the query string and returns a JSON string. Each GET
 * operation returns nothing through the contract.
 */
namespace RallaRen.DocumentViewer.Service
{
	using System.ServiceModel;
	using System.ServiceModel.Activation;
	using System.ServiceModel.Web;

	[ServiceContract]
	public interface IDocumentViewerService
	{
		/// <summary>
		/// searchTerm is absent from the UriTemplate, so with WrappedRequest it is read from the
		/// JSON body, wrapped by parameter name.
		/// </summary>
		[OperationContract]
		[WebInvoke(
			UriTemplate = "documentProfile/?callback={method}&documentPath={documentPath}&docIndex={docIndex}&pageIndex={pageIndex}&startDocType={startDocType}&startPageType={startPageType}&keepStopwords={keepStopwords}",
			BodyStyle = WebMessageBodyStyle.WrappedRequest,
			Method = "POST",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		string GetDocumentProfile(string method, string documentPath, int docIndex, int pageIndex, string searchTerm, int startDocType, int startPageType, bool keepStopwords);

		/// <summary>
		/// As with GetDocumentProfile, searchTerm comes from the wrapped JSON body and the other
		/// values come from the query string.
		/// </summary>
		[OperationContract]
		[WebInvoke(
			UriTemplate = "pageHtml/?callback={method}&documentPath={documentPath}&docIndex={docIndex}&pageNumber={pageNumber}&keepStopwords={keepStopwords}",
			BodyStyle = WebMessageBodyStyle.WrappedRequest,
			Method = "POST",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		string GetHtmlPage(string method, string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords);

		/// <summary>
		/// Being a GET, this operation takes every argument, including searchTerm, from the query
		/// string.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "pageHtmlString/?documentPath={documentPath}&docIndex={docIndex}&pageNumber={pageNumber}&searchTerm={searchTerm}&keepStopwords={keepStopwords}")]
		void GetHtmlPageClean(string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords);

		/// <summary>
		/// Only documentPath and keepStopwords are bound from the URL; searchTerm comes from the
		/// request body.
		/// </summary>
		[OperationContract]
		[WebInvoke(
			UriTemplate = "hitmap/?callback={method}&documentPath={documentPath}&keepStopwords={keepStopwords}",
			BodyStyle = WebMessageBodyStyle.WrappedRequest,
			Method = "POST",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		string GetHitmap(string method, string documentPath, string searchTerm, bool keepStopwords);

		/// <summary>
		/// Width, height and indexes must parse as integers and the flag as a boolean, or binding
		/// fails before the operation runs.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "pageThumbnail/?documentPath={documentPath}&docIndex={docIndex}&pageNumber={pageNumber}&width={width}&height={height}&snippetDocumentUri={snippetDocumentUri}")]
		void GetPageThumbnail(string documentPath, int docIndex, int pageNumber, int width, int height, string snippetDocumentUri);

		[OperationContract]
		[WebGet(UriTemplate = "documentThumbnail/?documentPath={documentPath}&docIndex={docIndex}")]
		void GetDocumentThumbnail(string documentPath, int docIndex);

		/// <summary>
		/// Takes a single key from the query string.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "getResource/?resourceKey={resourceKey}")]
		void GetResource(string resourceKey);
	}
}
