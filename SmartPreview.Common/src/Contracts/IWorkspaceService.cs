/*
 * Declares the WCF REST contract for a workspace of saved objects: listing them by search tag,
 * adding, deleting and reordering them, tagging them, and exporting a selection to zip, Word,
 * Excel or PowerPoint. Every operation is a POST with a wrapped JSON body, so body member names
 * must match the parameter names, and string results come back as JSON. Unlike the preview
 * contract, securityContext has no default here, so every caller using this interface must pass
 * it. Each export exists twice, as a void operation and as one returning a Stream, and an OPTIONS
 * catch-all answers preflight requests.
 */
using SmartPreview.Common.Entities;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace SmartPreview.Common.Contracts
{
    [ServiceContract]
    [ServiceContext]
    public interface IWorkspaceService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "workspaceObjects",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetWorkspaceObjects(string searchTag, string securityContext);

        /// <summary>
        /// All four values, the date included, arrive as plain strings; the contract fixes no
        /// format for any of them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "addWorkspaceObject",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string AddWorkspaceObject(string date, string type, string value, string securityContext);

        /// <summary>
        /// Objects are passed as a string array rather than one encoded string; UpdateObjectOrder
        /// takes the same shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "deleteWorkspaceObjects",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string DeleteWorkspaceObjects(string[] objectList, string securityContext);
        
        /// <summary>
        /// The selection arrives as one string, and the contract does not fix how it is encoded.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToZip",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void ExportToZip(string selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToWord",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void ExportToWord(string selectedWorkspaceItems, string securityContext);

        /// <summary>
        /// Only the Excel exports take a templateUri, and it comes before the selection.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToExcel",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void ExportToExcel(string templateUri, string selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToPowerPoint",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        void ExportToPowerPoint(string selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToZipStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ExportToZipStream(string selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToWordStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ExportToWordStream(string selectedWorkspaceItems, string securityContext);

        /// <summary>
        /// The only operation whose selection is typed, as an ExportableWorkspaceObject array bound
        /// from the JSON body instead of a single string, so a client moving from ExportToExcel
        /// must change the shape of that member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToExcelStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ExportToExcelStream(string templateUri, ExportableWorkspaceObject[] selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "exportToPowerPointStream",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ExportToPowerPointStream(string selectedWorkspaceItems, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "updateObjectOrder",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string UpdateObjectOrder(string[] objectList, string securityContext);

        /// <summary>
        /// The object is identified by its value string, as in GetTags, and all tags to add arrive
        /// together in one tagsList string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "addTags",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string AddTags(string wsObjectValue, string tagsList, string securityContext);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getTags",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetTags(string wsObjectValue, string securityContext);

        /// <summary>
        /// Needs no object argument, only the security context.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getAvailableTags",
            BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        string GetAvailableTags(string securityContext);

        /// <summary>
        /// Matches every path with OPTIONS, so a preflight request for any workspace operation
        /// lands here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Preflight();

    }

}
