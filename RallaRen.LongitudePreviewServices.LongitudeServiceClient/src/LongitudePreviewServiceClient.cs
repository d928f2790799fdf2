/*
 * Routes every call to the Smart Previews service application through one private helper. For each
 * call, Execute finds the first LongitudePreviewServiceApplicationProxy in the default proxy group
 * and opens a ChannelFactory on its endpoint. It then runs the operation with the proxy's name
 * available and closes or aborts the factory. Nothing is kept between calls, so a proxy that is
 * added or removed takes effect on the next call. Void operations go through an overload that
 * ignores the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.Common.Contracts;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;

namespace RallaRen.LongitudePreviewServices.LongitudeServiceClient
{
    /// <summary>
    /// Reaches the Smart Previews service application through the farm's default
    /// LongitudePreviewServiceApplicationProxy: every call opens a WCF channel to the proxy's endpoint and
    /// passes the proxy's name where the service needs it. A service fault comes back as an
    /// ApplicationException with the service's exception type and message.
    /// </summary>
    public class LongitudePreviewServiceClient : ILongitudePreviewServiceClient
    {
        /// <summary>
        /// The proxy name is appended as the last argument of the contract's DownloadDocument.
        /// </summary>
        public DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData excludePreviewVersion)
            => Execute((service, proxyName) => service.DownloadDocument(documentUri, requestedProperties, excludePreviewVersion, proxyName));

        /// <summary>
        /// Like most calls here, the service gets no proxy name, and the lambda's second argument
        /// goes unused.
        /// </summary>
        public DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds)
            => Execute((service, proxyName) => service.DownloadPage(documentUri, luceneDocumentId, pageNumber, existingResourceIds));

        /// <summary>
        /// Void operations take the Action overload, which never sees the proxy name.
        /// </summary>
        public void QueuedGeneration(string queuedData) => Execute(service => service.QueuedGeneration(queuedData));

        public void TrackAction(ActionData action) => Execute(service => service.TrackAction(action));

        /// <summary>
        /// As with DownloadDocument, the proxy name goes last.
        /// </summary>
        public List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties)
            => Execute((service, proxyName) => service.GetDocumentProperties(documentUri, requestedProperties, proxyName));

        public string GetItemsPreviewExist(string[] documentUris)
            => Execute((service, proxyName) => service.GetItemsPreviewExist(documentUris, proxyName));

        public byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension)
            => Execute((service, proxyName) => service.GetThumbnail(documentId, luceneDocumentId, pageId, thumbnailXDimension, thumbnailYDimension));

        public List<ReviewData> GetReviews(string documentUri) => Execute((service, proxyName) => service.GetReviews(documentUri));

        public ReviewData PublishReview(string documentUri, PublishReviewData data) => Execute((service, proxyName) => service.PublishReview(documentUri, data));

        public List<NotebookPageData> GetResearchNotebook(string searchTag) => Execute((service, proxyName) => service.GetResearchNotebook(searchTag));

        public NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string previewGenServiceUrl)
            => Execute((service, proxyName) => service.AddSnippetToResearchNotebook(pageID, snippetHtml, previewGenServiceUrl));

        public NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID) => Execute((service, proxyName) => service.AddPageToResearchNotebook(pageID));

        public void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList) => Execute(service => service.AddTagsToResearchNotebook(pageID, tagsList));

        public string GetTagsOfResearchNotebook(NotebookPageKeyData pageID) => Execute((service, proxyName) => service.GetTagsOfResearchNotebook(pageID));

        public List<ResearchNotebookTagInfo> GetAvailableTags() => Execute((service, proxyName) => service.GetAvailableTags());

        public void DeletePageFromResearchNotebook(NotebookPageKeyData pageID) => Execute(service => service.DeletePageFromResearchNotebook(pageID));

        public void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys) => Execute(service => service.ChangePageOrderInResearchNotebook(pageKeys));

        public void CleanResearchNotebook() => Execute(service => service.CleanResearchNotebook());

        public string ExportResearchNotebookToZip(string selectedWorkspaceItems) => Execute((service, proxyName) => service.ExportResearchNotebookToZip(selectedWorkspaceItems));

        public string ExportResearchNotebookToWord(string selectedWorkspaceItems) => Execute((service, proxyName) => service.ExportResearchNotebookToWord(selectedWorkspaceItems));

        public string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems) => Execute((service, proxyName) => service.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems));

        /// <summary>
        /// The client's signature has no proxy name; it is inserted third, before
        /// selectedWorkspaceItems, to follow the contract's order.
        /// </summary>
        public string ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string selectedWorkspaceItems)
            => Execute((service, proxyName) => service.ExportResearchNotebookToExcel(templateUri, documentProperties, proxyName, selectedWorkspaceItems));

        public byte[] DownloadFile(string token) => Execute((service, proxyName) => service.DownloadFile(token));

        public IndexMetadata GetIndexMetadata(string documentUri) => Execute((service, proxyName) => service.GetIndexMetadata(documentUri));

        public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation)
            => Execute((service, proxyName) => service.GetPreviewsStatuses(documentInformation));

        public SearchServiceType GetSearchServiceType() => Execute((service, proxyName) => service.GetSearchServiceType());

        /// <summary>
        /// Wraps the action in a function that returns a throwaway true, so void calls and value
        /// calls share one channel path.
        /// </summary>
        private static void Execute(Action<ILongitudePreviewServiceApplication> operation)
            => Execute((service, proxyName) => { operation(service); return true; });

        private static T Execute<T>(Func<ILongitudePreviewServiceApplication, string, T> operation)
        {
            // Looked up on every call. Only the default group is searched, and the first matching
            // proxy wins when there are several.
            LongitudePreviewServiceApplicationProxy proxy = SPServiceApplicationProxyGroup.Default.DefaultProxies.OfType<LongitudePreviewServiceApplicationProxy>().FirstOrDefault();
            if (proxy == null)
            {
                // Thrown before any factory exists, so there is nothing to close.
                throw new InvalidOperationException("No Smart Previews Service Application Proxy is in the farm's default proxy group.");
            }

            // Pages, resources and exported files come back whole, so the answer's size is not limited.
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            // A new factory is created for each call, bound to the endpoint the proxy holds, and
            // its channel is never reused.
            var factory = new ChannelFactory<ILongitudePreviewServiceApplication>(binding, new EndpointAddress(proxy.ServiceEndpointUri));
            try
            {
                // The channel is created and used inside the try, so a failure to reach the
                // service is also followed by the finally below.
                T result = operation(factory.CreateChannel(), proxy.Name);
                // Closed only after the operation returns; on any exception the factory is left to
                // the finally.
                factory.Close();
                return result;
            }
            catch (FaultException<LongitudePreviewServiceFault> ex)
            {
                // Only typed service faults become ApplicationException, with text such as "The
                // Smart Previews service failed: System.ArgumentException: <message>" and the
                // fault kept as InnerException. Communication errors, timeouts and untyped faults
                // pass through unchanged.
                throw new ApplicationException(string.Format("The Smart Previews service failed: {0}: {1}", ex.Detail.ExceptionType, ex.Detail.Message), ex);
            }
            finally
            {
                // Runs on every path: after Close on success, and in place of it on failure.
                factory.Abort();
            }
        }
    }
}
