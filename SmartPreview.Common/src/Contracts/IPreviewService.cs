/*
 * Declares the WCF REST contract for the preview service. Each operation is a POST with a wrapped
 * JSON body, so body member names must match the parameter names, and most operations return their
 * result as a JSON string. Documents are addressed by path plus document and page indexes, some
 * calls take a search term and stopword flag, and each operation ends with an optional security
 * context. Resource and thumbnail operations come in pairs, one void and one returning a Stream. A
 * catch-all OPTIONS operation answers preflight requests, and IService exposes an endpoint
 * address.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
namespace SmartPreview.Common.Contracts
{
    [ServiceContract]
    [ServiceContext]
    public interface IPreviewService
    {
        /// <summary>
        /// The empty-string default here, unlike the null used by the other operations, only
        /// applies to callers compiling against this interface.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "isLicenseValid",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetLicense(string securityContext = "");

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "previewStatus",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetPreviewStatus(string[] ItemUrls, string securityContext = null);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "documentProfile",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetDocumentProfile(string documentPath, int docIndex, int pageIndex, string searchTerm,
            int startDocType, int startPageType, bool keepStopwords, string securityContext = null);

        /// <summary>
        /// Only this operation and GetHitmap declare a fault contract, with Exception as the detail
        /// type, so only they advertise a typed fault in the contract metadata.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Exception))]
        [WebInvoke(Method = "POST", UriTemplate = "pageHtml",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetHtmlPage(string documentPath, int docIndex, int pageNumber, string searchTerm,
            bool keepStopwords, string securityContext = null);

        [OperationContract]
        [FaultContract(typeof(Exception))]
        [WebInvoke(Method = "POST", UriTemplate = "hitmap",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetHitmap(string documentPath, string searchTerm,
            bool keepStopwords, string securityContext = null);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getResource",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void GetResource(string resourceKey, string securityContext = null);

        /// <summary>
        /// Unlike GetResource, this also takes a customCSS argument and hands the content back as a
        /// Stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getResourceStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetResourceStream(string resourceKey, string customCSS, string securityContext = null);

        /// <summary>
        /// Only the void variant accepts a snippetDocumentUri; the Stream variant takes the same
        /// page and size arguments without it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "pageThumbnail",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void GetPageThumbnail(string documentPath, int docIndex, int pageNumber,
            int width, int height, string snippetDocumentUri = null, string securityContext = null);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "pageThumbnailStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetPageThumbnailStream(string documentPath, int docIndex, int pageNumber,
            int width, int height, string securityContext = null);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "documentThumbnail",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void GetDocumentThumbnail(string documentPath, int docIndex, string securityContext = null);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "documentThumbnailStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetDocumentThumbnailStream(string documentPath, int docIndex, string securityContext = null);

        /// <summary>
        /// UriTemplate "*" matches every path, so an OPTIONS preflight request for any operation
        /// reaches this method, which takes no arguments and returns nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Preflight();

    }

    /// <summary>
    /// Small contract for a component that reports the address it serves at.
    /// </summary>
    public interface IService
    {
        string Endpoint { get; }
    }

}
