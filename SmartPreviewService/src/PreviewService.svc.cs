/*
 * Exposes document preview operations as a WCF service. Each public operation forwards its
 * arguments to a single ProcessRequestManager through HandleExceptions, inherited from
 * FaultService, times the call with a Stopwatch and writes the elapsed milliseconds to
 * PreviewLogger. Byte results for resources and thumbnails are wrapped in MemoryStreams so they
 * can be returned as streams. The void operations GetResource, GetPageThumbnail and
 * GetDocumentThumbnail always throw NotSupportedException and name the stream-returning variant to
 * call instead. The token and security context parameters are accepted but are not passed to the
 * manager.
 */
using System;
using System.IO;
using System.ServiceModel.Activation;
using SmartPreview.Common.Configuration;
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Utils;
using SmartPreviewService.Logging;
using SmartPreviewService.Managers;

namespace SmartPreviewService
{
    /// <summary>
    /// Allowed lets the service run whether or not ASP.NET compatibility mode is switched on for
    /// the host.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class PreviewService : FaultService, IPreviewService
    {
        #region Members

        /// <summary>
        /// Created with the service instance and used by all of its operations, which only forward
        /// to it.
        /// </summary>
        private readonly ProcessRequestManager _requestManager = new ProcessRequestManager();

        #endregion

        #region Public Methods
        
        public string GetLicense(string securityContext = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            // The lambda defers the manager call so that HandleExceptions runs it inside its own
            // handling.
            var licenceData = HandleExceptions(() => _requestManager.GetLicense());
            sw.Stop();

            PreviewLogger.Instance.Info("Performance for GetPreviewStatustook " + sw.ElapsedMilliseconds + "ms");

            return licenceData;
        }
        
        public string GetPreviewStatus(string[] ItemUrls, string accessToken = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            var previewStatus = HandleExceptions(() => _requestManager.GetPreviewStatus(ItemUrls));
            sw.Stop();

            PreviewLogger.Instance.Info("Performance for GetPreviewStatustook " + sw.ElapsedMilliseconds  + "ms");

            return previewStatus;
        }
        public string GetDocumentProfile(string documentData, 
                                         int docIndex, int pageIndex, 
                                         string searchTerm, int startDocType, int startPageType, bool keepStopwords, string accessToken = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            // All seven arguments are forwarded in the same order; docIndex, pageIndex,
            // startDocType and startPageType are not checked here.
            var documentProfileData = HandleExceptions(() => _requestManager.GetDocumentProfile(
                                                                                                documentData, 
                                                                                                docIndex, pageIndex, 
                                                                                                searchTerm, 
                                                                                                startDocType, 
                                                                                                startPageType, 
                                                                                                keepStopwords
                                                                                               ));
            sw.Stop();

            // The elapsed time covers only the manager call, and the document data string itself
            // is written into the log line.
            PreviewLogger.Instance.Info("Performance for GetDocumentProfile for path: " + documentData + "took " + sw.ElapsedMilliseconds + "ms");

            return documentProfileData;
            
        }
        
        public string GetHtmlPage(string documentData, int docIndex, int pageNumber, string searchTerm, bool keepStopwords, string accessToken = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            var htmlPage = HandleExceptions(() => _requestManager.GetHtmlPage(documentData, docIndex, pageNumber, searchTerm, keepStopwords));
            sw.Stop();

            PreviewLogger.Instance.Info("Performance for GetHtmlPage for path: " + documentData + "took " + sw.ElapsedMilliseconds + "ms");

            return htmlPage;
        }

        public string GetHitmap(string documentData, string searchTerm, bool keepStopwords, string accessToken = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            var hitmap = HandleExceptions(() => _requestManager.GetHitmap(documentData, searchTerm, keepStopwords));
            sw.Stop();

            PreviewLogger.Instance.Info("Performance for GetHitmap for path: " + documentData + "took " + sw.ElapsedMilliseconds + "ms");

            return hitmap;
        }

        /// <summary>
        /// Always throws; resource content is available only through GetResourceStream.
        /// </summary>
        public void GetResource(string resourceKey, string securityContext = null)
        {
            throw new NotSupportedException("Use GetResourceStream method");
        }

        public Stream GetResourceStream(string resourceKey, string customCSS, string securityConext = null)
        {
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            // The timed span includes wrapping the returned bytes, so the logged figure covers
            // both the manager call and building the stream.
            var data = HandleExceptions(() => _requestManager.GetResource(resourceKey, customCSS));
            // The stream starts at position 0 over the returned bytes, so the WCF layer reads it
            // from the beginning.
            var stream = new MemoryStream(data);
            sw.Stop();

            PreviewLogger.Instance.Info("Performance for GetHtmlPage for key: " + resourceKey + "took " + sw.ElapsedMilliseconds + "ms");

            return stream;
        }
        
        /// <summary>
        /// Always throws NotSupportedException; page thumbnails are served only by
        /// GetPageThumbnailStream.
        /// </summary>
        public void GetPageThumbnail(string documentPath, int docIndex, int pageNumber, int width, int height, string snippetDocumentUri, string securityContext = null)
        {
            throw new NotSupportedException("Use GetPageThumbnailStream method");
        }

        public Stream GetPageThumbnailStream(string documentPath, int docIndex, int pageNumber, int width, int height, string securityContext = null)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Width and height go straight to the manager; docIndex and pageNumber keep the
            // caller's numbering.
            var data = HandleExceptions(() => _requestManager.GetPageThumbnail(documentPath, docIndex, pageNumber, width, height));
            var stream = new MemoryStream(data);
            sw.Stop();

            PreviewLogger.Instance.Info($"Performance for GetPageThumbnail for page {pageNumber} of the document {documentPath} took {sw.ElapsedMilliseconds} ms.");

            return stream;
        }
        
        /// <summary>
        /// Always throws NotSupportedException; document thumbnails are served only by
        /// GetDocumentThumbnailStream.
        /// </summary>
        public void GetDocumentThumbnail(string documentPath, int docIndex, string securityContext = null)
        {
            throw new NotSupportedException("Use GetDocumentThumbnailStream method");
        }

        public Stream GetDocumentThumbnailStream(string documentPath, int docIndex, string securityContext = null)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            var data = HandleExceptions(() => _requestManager.GetDocumentThumbnail(documentPath, docIndex));
            // A null result from the manager becomes an empty stream, so callers receive zero
            // bytes rather than no stream.
            var stream = data != null ? new MemoryStream(data) : new MemoryStream();
            sw.Stop();

            PreviewLogger.Instance.Info($"Performance for GetDocumentThumbnail of the document {documentPath} took {sw.ElapsedMilliseconds} ms.");

            return stream;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Has no body; a call returns without touching the manager.
        /// </summary>
        public void Preflight() { }

        #endregion
    }
}
