/*
 * Exposes the preview service operations by handing each one to ProxyRouter instead of doing the
 * work locally. Most methods start a stopwatch, log the call, build RequestThreadParameters from
 * the security context and a document path, and pass ProxyRouter a key from Utility.MakeKey, a
 * lambda that calls the same operation on an IPreviewService with a null security context, and an
 * error handler. Text results are returned as strings. Binary results are written straight to the
 * current HttpContext response, with the content type set to JSON when the error handler ran.
 * GetLicense sets what GetDocumentProfile, GetHtmlPage and GetPageThumbnail return when the
 * license is not valid.
 */
namespace SmartPreviewAppWeb.Services
{
	using System;
	using System.Diagnostics;
	using System.IO;
    using System.ServiceModel.Activation;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Configuration;

	using SmartPreview.Common.Contracts;
	using SmartPreview.Common.Utils;
	using SmartPreviewAppWeb.Authorization;
	using SmartPreviewAppWeb.Caching;
	using SmartPreviewAppWeb.Logging;
    using SmartPreviewAppWeb.Managers;
    using SmartPreviewAppWeb.Proxy;
	using SmartPreviewAppWeb.Utilities;


	/// <summary>
	/// Compatibility mode is required because GetResource and the thumbnail methods write through
	/// HttpContext.Current, which WCF only fills in when ASP.NET compatibility is on.
	/// </summary>
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class PreviewProxyService : ErrorHandler, IPreviewService, IService
    {
		/// <summary>
		/// Read once when the type is initialized, falling back to "~/Custom Fonts/" when the app
		/// setting is absent; only GetResource uses it to locate custom CSS.
		/// </summary>
		private static readonly string CustomDirectoryPath = WebConfigurationManager.AppSettings.Get("CustomDirectoryPath") ?? "~/Custom Fonts/" ;
		/// <summary>
		/// GetResource compares the resource key against this name ignoring case, so "PAGECSS.CSS"
		/// also picks up the custom CSS.
		/// </summary>
		private const string CssResource = "pageCSS.css";

		public PreviewProxyService()
		{
			SmartPreviewLogger.ConfigureLogger();
		}

		public string Endpoint => "PreviewService.svc";
        
		/// <summary>
		/// Maps ProxyRouter's license check to "OK" or an empty string; the other methods call this
		/// with the default empty security context and treat "" as an invalid license.
		/// </summary>
		public string GetLicense(string securityContext = "")
		{
		    return ProxyRouter.IsLicenseValid<IPreviewService>(this, "LicenseKey", securityContext, service => service.GetLicense(securityContext)) ? "OK" : "";
            
        }

        public string GetPreviewStatus(string[] urls, string securityContext)
        {
            // The caller's security context goes to ProxyRouter, while the forwarded call receives
            // null in its place.
            return ProxyRouter.GetStatuses<IPreviewService>(this, urls, securityContext, 
                service => service.GetPreviewStatus(urls, null), 
                e => HandleException(e, "GetPreviewStatus"));
        }

        /// <summary>
        /// Unlike GetHtmlPage, this sends the request before checking the license, so an invalid
        /// license still returns a profile, only with its start page reset.
        /// </summary>
        public string GetDocumentProfile(string documentPath, int docIndex, int pageIndex, string searchTerm, int startDocType, int startPageType, bool keepStopwords, string securityContext)
        {
    
            Stopwatch watch = new Stopwatch();
            watch.Start();

            SmartPreviewLogger.Info("[GetDocumentProfile] Path: " + documentPath);          

		    var requestInfo = new RequestThreadParameters(securityContext, documentPath);
				
			// The key holds documentPath, docIndex, searchTerm and startDocType only, so calls
			// differing just in pageIndex, startPageType or keepStopwords produce the same key.
			var documentProfileResult = ProxyRouter.SendRequestAndAuthorize<IPreviewService>(this,
				Utility.MakeKey(new string[] { documentPath, docIndex.ToString(), searchTerm, startDocType.ToString() }, "GetDocumentProfile"), securityContext, 
				service => service.GetDocumentProfile(documentPath, docIndex, pageIndex, searchTerm, startDocType, startPageType, keepStopwords, null),
				e => HandleException(e, nameof(GetDocumentProfile)), requestInfo);
				
			watch.Stop();
		
			SmartPreviewLogger.Info("Performance for GetDocumentProfile for path: " + documentPath + "took " + watch.ElapsedMilliseconds + "ms");

			if (this.GetLicense() == "")
			{
				SmartPreviewLogger.Info("GetDocumentProfile: License is invalid");

				// Matches only an unsigned digit run right after the colon, e.g.
				// "StartPageNumber":12 becomes "StartPageNumber":1; other fields are left as they
				// are.
				Regex regex = new Regex("\"StartPageNumber\":[0-9]+");
				documentProfileResult = regex.Replace(documentProfileResult, "\"StartPageNumber\":1");
				return documentProfileResult;
			}
			else
				return documentProfileResult;
		}

        public string GetHtmlPage(string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords, string securityContext)
        {
			// The license is checked before any request is sent, so an invalid license returns the
			// LicenseExpired.html page from App_Data and ProxyRouter is never called.
			if (this.GetLicense() == "")
			{
				string location = SmartPreview.Common.Utils.Util.GetPathFromInstallationOrFromHttpContext();
				// File.ReadAllText throws if the page is missing, and this method has no catch
				// around it.
				string NewHtmlPage = File.ReadAllText($"{location}\\App_Data\\LicenseExpired.html");
				SmartPreviewLogger.Info("License is invalid");

				return NewHtmlPage;
			}
			else
			{
				Stopwatch watch = new Stopwatch();
				watch.Start();
				SmartPreviewLogger.Info("[GetHtmlPage] Path: {0}, pageNumber: {1}, searchTerm: {2} ", documentPath, pageNumber, searchTerm);

				var requestInfo = new RequestThreadParameters(securityContext, documentPath);
				
				// The key holds documentPath, docIndex, pageNumber and searchTerm; keepStopwords
				// is not part of it.
				string html = ProxyRouter.SendRequestAndAuthorize<IPreviewService>(this, 
					Utility.MakeKey(new string[] { documentPath, docIndex.ToString(), pageNumber.ToString(), searchTerm }, "GetHtmlPage"),securityContext, 
					service =>service.GetHtmlPage(documentPath, docIndex, pageNumber, searchTerm, keepStopwords, null), 
					(e) => HandleException(e, nameof(GetHtmlPage)), requestInfo);

				watch.Stop();
				SmartPreviewLogger.Info("Performance for GetHtml for path: " + documentPath + "took " + watch.ElapsedMilliseconds + "ms");

				return html;
			}
           
        }

        /// <summary>
        /// No license check is made here, so hitmaps are forwarded whatever GetLicense returns.
        /// </summary>
        public string GetHitmap(string documentPath, string searchTerm, bool keepStopwords, string securityContext)
        {
			Stopwatch watch = new Stopwatch();
			watch.Start();
			SmartPreviewLogger.Info("[GetHitmap] Path: {0}, searchTerm: {1}", documentPath, searchTerm);

			// Like the other forwarding calls this one builds RequestThreadParameters for the
			// document path so the request is authorized.
			var requestInfo = new RequestThreadParameters(securityContext, documentPath);

			string hitmap = ProxyRouter.SendRequestAndAuthorize<IPreviewService>(this,
				Utility.MakeKey(new string[] { documentPath, searchTerm }, "GetHitmap"), securityContext,
				service => service.GetHitmap(documentPath, searchTerm, keepStopwords, null),
				(e) => HandleException(e, nameof(GetHitmap)), requestInfo);

			watch.Stop();
			SmartPreviewLogger.Info("Performance for GetHitmap for path: " + documentPath + "took " + watch.ElapsedMilliseconds + "ms");

			return hitmap;
        }

        /// <summary>
        /// Returns nothing: the resource bytes, or an error text, are written directly to the HTTP
        /// response.
        /// </summary>
        public void GetResource(string resourceKey, string securityContext)
        {

			Stopwatch watch = new Stopwatch();
			watch.Start();
			SmartPreviewLogger.Info("[GetResource] ResourceKey: {0}", resourceKey);

			var requestInfo = new RequestThreadParameters(securityContext, ResponseUtils.GetPathFromResourceKey(resourceKey));

			SmartPreviewLogger.Debug("[GetResource]Validate document with path: " + ResponseUtils.GetPathFromResourceKey(resourceKey));

			try
			{
				bool hasError = false;
				string customCSS = string.Empty;
				// Check is Cutom CSS
				if (string.Compare(resourceKey, CssResource, true) == 0)
				{
					// Turns the configured path into a relative forward-slash folder with a
					// trailing slash, e.g. "~\\Fonts" becomes "\\Fonts", then "/Fonts", then
					// "Fonts", then "Fonts/".
					var cssSubFolderPath = CustomDirectoryPath.TrimStart('~').Replace('\\', '/').TrimStart('/');
					if (!cssSubFolderPath.EndsWith("/")) cssSubFolderPath = cssSubFolderPath + "/";

					customCSS = CustomStyleManager.GetCustomCSS(cssSubFolderPath);			
				}
				
				// hasError is captured by the error lambda and set through HandleException's out
				// parameter, so it is only meaningful after this call returns; customCSS stays
				// empty for every key except pageCSS.css.
				byte[] data = ProxyRouter.SendRequestAndAuthorize<IPreviewService, byte[]>(this, 
					Utility.MakeKey(new[] { resourceKey }, "GetResource"), securityContext, service => 
					ResponseUtils.AsBytes(service.GetResourceStream(resourceKey, customCSS)), (e) => ResponseUtils.AsBytes(HandleException(e, out hasError, "GetResources")), requestInfo);
				
				// On error the bytes are the handler's message, so the type is JSON; otherwise the
				// MIME type is worked out from the data and the key.
				HttpContext.Current.Response.ContentType = hasError ? "application/json" : ResponseUtils.GetResourceMimeType(data, resourceKey);
				
				watch.Stop();
				SmartPreviewLogger.Info("Performance for GetResource for key: " + Utility.EscapeString(resourceKey) + "took " + watch.ElapsedMilliseconds + "ms");

				HttpContext.Current.Response.BinaryWrite(data);
			}
			catch (System.Exception ex)
			{
                // Any exception, including one from the response writes, ends in a plain-text
                // response holding only the exception message.
                SmartPreviewLogger.Info("GetResource exception: ", ex);
                HttpContext.Current.Response.ContentType = "text/plain";
				HttpContext.Current.Response.Write(ex.Message);
			}
		}

		public void GetPageThumbnail(string documentPath, int docIndex, int pageNumber, int width, int height, string snippetDocumentUri, string securityContext)
        {
			Stopwatch watch = new Stopwatch();
			watch.Start();
			SmartPreviewLogger.Info("[GetThumbnail] DocumentPath: {0} and PageNumber: {1}", documentPath, pageNumber);
			var requestInfo = new RequestThreadParameters(securityContext, documentPath);

			try
			{
				// The caller's page number is 1-based; the forwarded call gets it 0-based while
				// the key keeps it 1-based, e.g. page 3 gives a key with "3" and a forwarded
				// pageNumber of 2.
				pageNumber--;
				int requestedPageNumber = pageNumber+1;
				bool hasError = false;
                // A snippet URI replaces the document and forces the first page (0 forwarded, 1 in
                // the key); requestInfo was already built from the original documentPath above.
                if (!string.IsNullOrEmpty(snippetDocumentUri))
                {
                    documentPath = snippetDocumentUri;
                    requestedPageNumber = 1;
                    pageNumber = 0;
                }
				              
				// Unlike GetHtmlPage, the expired-license page is written as bytes to the response
				// with Encoding.Default instead of being returned.
				if (this.GetLicense() == "")
				{
					string location = SmartPreview.Common.Utils.Util.GetPathFromInstallationOrFromHttpContext();
					string NewHtmlPage = File.ReadAllText($"{location}\\App_Data\\LicenseExpired.html");
					HttpContext.Current.Response.BinaryWrite(Encoding.Default.GetBytes(NewHtmlPage));
					SmartPreviewLogger.Info("License is invalid");

					return;
				}

				// The key includes the requested width and height, so each thumbnail size gets its
				// own key.
				byte[] data = ProxyRouter.SendRequestAndAuthorize<IPreviewService, byte[]>(this, 
					Utility.MakeKey(new string[] { documentPath, docIndex.ToString(), requestedPageNumber.ToString(), width.ToString(), height.ToString() }, 
					"GetPageThumbnail"),securityContext, service => 
					ResponseUtils.AsBytes(service.GetPageThumbnailStream(documentPath, docIndex, pageNumber, width, height)), 
					(e) => ResponseUtils.AsBytes(HandleException(e, out hasError, "GetPageThumbnail")), requestInfo);

				HttpContext.Current.Response.ContentType = hasError ? "application/json" : ResponseUtils.GetResourceMimeType(data, "");
				
				watch.Stop();
				SmartPreviewLogger.Info("Performance for GetThumbnail for documentPath: " 
					+ Utility.EscapeString(documentPath) 
					+ " took " 
					+ watch.ElapsedMilliseconds + " ms");

				HttpContext.Current.Response.BinaryWrite(data);
			}
			catch (System.Exception exception)
			{
                SmartPreviewLogger.Info("GetThumbnail exception: ", exception);
                HttpContext.Current.Response.ContentType = "text/plain";
				HttpContext.Current.Response.Write(exception.Message);
			}
		}

		/// <summary>
		/// No license check is made here, and the key holds only documentPath and docIndex.
		/// </summary>
		public void GetDocumentThumbnail(string documentPath, int docIndex, string securityContext)
		{
			Stopwatch watch = new Stopwatch();
			watch.Start();
			SmartPreviewLogger.Info("[GetDocumentThumbnail] DocumentPath: {0}", documentPath);
			var requestInfo = new RequestThreadParameters(securityContext, documentPath);

			try
			{
				bool hasError = false;
			
				byte[] data = ProxyRouter.SendRequestAndAuthorize<IPreviewService, byte[]>(this, Utility.MakeKey(new string[] { documentPath, docIndex.ToString()}, "GetDocumentThumbnail"),
					securityContext, service => ResponseUtils.AsBytes(service.GetDocumentThumbnailStream(documentPath, docIndex)), (e) => ResponseUtils.AsBytes(HandleException(e, out hasError, "GetDocumentThumbnail")), requestInfo);

				HttpContext.Current.Response.ContentType = hasError ? "application/json" : ResponseUtils.GetResourceMimeType(data, "");

				watch.Stop();
				SmartPreviewLogger.Info("Performance for GetDocumentThumbnail for documentPath: " 
					+ Utility.EscapeString(documentPath) 
					+ " took " 
					+ watch.ElapsedMilliseconds + " ms");

				HttpContext.Current.Response.BinaryWrite(data);
			}
			catch (System.Exception exception)
			{
				SmartPreviewLogger.Info("GetDocumentThumbnail exception: ", exception);
				HttpContext.Current.Response.ContentType = "text/plain";
				HttpContext.Current.Response.Write(exception.Message);
			}
		}

		/// <summary>
		/// These stream methods exist for IPreviewService; the proxy serves the same data through
		/// GetResource, GetPageThumbnail and GetDocumentThumbnail, which write to the response, so
		/// each of them always throws.
		/// </summary>
		public Stream GetResourceStream(string resourceKey, string customCSS,string securityContext = null)
		{
			throw new NotImplementedException("Unsupported for proxy.Use GetResource method.");
		}

		public Stream GetPageThumbnailStream(string documentPath, int docIndex, int pageNumber, int width, int height, string securityContext = null)
		{
            throw new NotImplementedException("Unsupported for proxy.Use GetPageThumbnail method.");
        }

		public Stream GetDocumentThumbnailStream(string documentPath, int docIndex, string securityContext = null)
		{
			throw new NotImplementedException("Unsupported for proxy.Use GetDocumentThumbnail method.");
		}

		public void Preflight() { }
    }
}
