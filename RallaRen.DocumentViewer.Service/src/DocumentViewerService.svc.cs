/*
 * Serves document previews over WCF: profile data, page HTML, hitmaps, thumbnails and page
 * resources, all obtained from PreviewConsumptionManager. Operations that return text go through
 * Callback, which turns an exception into JSON error text and, when a method name is given, wraps
 * the result in a JSONP call. The void operations write bytes straight to the current HTTP
 * response through Write or WriteImage. The constructor builds the resource base URI from the
 * endpoint address, and the HTML, thumbnail and resource calls pass it on, so generated pages link
 * back to this service's resource operation. Search terms arrive as JSON and are parsed by
 * Deserialize.
 */
namespace RallaRen.DocumentViewer.Service
{
	using System;
	using System.Collections.Generic;
	using System.IO.Compression;
	using System.Linq;
	using System.Security.Principal;
	using System.Text;
	using System.Web;
	using System.Web.Script.Serialization;

	using RallaRen.PreviewConsumption.Common;
	using RallaRen.PreviewConsumption.Processing;

	/// <summary>
	/// Class implementing the DocumentViewerService WCF service.
	/// </summary>
	/// <remarks>Requirements mode is set to required.</remarks>
	[System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Required)]
	public class DocumentViewerService : IDocumentViewerService
	{
		private static string HIGHLIGHT_ERROR = "An error occurred while retrieving the highlight.";
		private static string HITMAP_ERROR = "An error occurred while retrieving the hitmap.";
		private static string CONVERSION_ERROR = "An error occurred while converting the page.";
		private static string PROFILE_ERROR = "An error occurred while retrieving the document information.";
		private static string THUMBNAIL_ERROR = "An error occurred while retrieving the thumbnail for the page.";
		private static string BOOKMARKS_ERROR = "An error occurred while retrieving the bookmarks for the document.";
		private static string RESOURCE_ERROR = "An error occurred while retrieving the resource.";
		private static string SERIALIZER_ERROR = "An error occurred while deserializing the JSON.";
		private static string GENERIC_ERROR = "An error occurred.";
		private static string SERVICE_NAME = "DocumentViewerService.svc";
		/// <summary>
		/// Keys are hex file signatures compared as prefixes of the header; the jpeg key has 7 hex
		/// digits, so it matches only on the first 3.5 bytes.
		/// </summary>
		private static Dictionary<string, string> M_TYPES = new Dictionary<string, string> { { "89504E470D0A1A0A", "png" }, { "FFD8FFE", "jpeg" }, { "49492A", "tiff" }, { "424D", "bmp" } };
		private JavaScriptSerializer m_JsonSerializer;
		private string m_ServerAddress;
		private string m_ResourcesUri;

		public DocumentViewerService()
		{
			// The serializer's default length limit is far below the size of a rendered page's
			// HTML; raising it to int.MaxValue lets Serialize return large pages instead of
			// throwing.
			m_JsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
			// The address of the endpoint taking the call: Mono's WCF sets no HttpContext in operations.
			var service = System.ServiceModel.OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri;
			m_ServerAddress = service.GetLeftPart(UriPartial.Authority);
			m_ResourcesUri = service.AbsoluteUri.TrimEnd('/') + "/getResource/?resourceKey=";
		}

		public string GetDocumentProfile(string method, string documentPath, int docIndex, int pageIndex, string searchTerm, int startDocType, int startPageType, bool keepStopwords)
		{
			return Callback(method, () =>
			{
				int startDocument = docIndex;
				// Page numbers are 1-based here, so zero or a negative value falls back to the
				// first page.
				int startPage = pageIndex > 0 ? pageIndex : 1;
				string[] searchTerms = Deserialize<string[]>(searchTerm);
				// When the JSON is null, empty or an empty array, the requested document and page
				// are kept as given.
				if (searchTerms != null && searchTerms.Length > 0)
				{
					var docType = (PreviewConsumptionManager.StartDocType)startDocType;
					var pageType = (PreviewConsumptionManager.StartPageType)startPageType;
					// The document is chosen before the page because the relevant-page lookup
					// searches inside startDocument. Exceptions from either lookup are not caught
					// here and surface through Callback with PROFILE_ERROR.
					if (docType != PreviewConsumptionManager.StartDocType.FirstDoc)
						startDocument = PreviewConsumptionManager.GetRelevantDoc(documentPath, searchTerms.ToList(), docType, keepStopwords);
					if (pageType != PreviewConsumptionManager.StartPageType.FirstPage)
						startPage = PreviewConsumptionManager.GetRelevantPage(documentPath, startDocument, searchTerms.ToList(), pageType, keepStopwords);
				}

				string documentName;
				int pageCount;
				Dictionary<string, string>[] attachments;
				try
				{
					documentName = PreviewConsumptionManager.GetDocumentName(documentPath, startDocument);
					pageCount = PreviewConsumptionManager.GetPageCount(documentPath, startDocument);
					attachments = PreviewConsumptionManager.GetAttachmentList(documentPath);
				}
				catch (Exception ex)
				{
					// Returning the error text from the lambda lets Callback still wrap it for
					// JSONP, exactly as it would a normal result.
					return JSONError.Get(PROFILE_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
				}

				BookmarksSection[] bookmarks;
				try
				{
					// Bookmarks have their own try block, so their failures report BOOKMARKS_ERROR
					// rather than the profile message.
					bookmarks = PreviewConsumptionManager.GetBookmarks(documentPath, startDocument);
				}
				catch (Exception ex)
				{
					return JSONError.Get(BOOKMARKS_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
				}
				return m_JsonSerializer.Serialize(new DocumentProfile(documentName, startDocument, startPage, pageCount, attachments, bookmarks));
			}, PROFILE_ERROR);
		}

		public string GetHtmlPage(string method, string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords)
		{
			// Serializing the HTML turns it into a JSON string literal, so a JSONP reply is a
			// valid call such as cb("<html>...").
			return Callback(method, () => m_JsonSerializer.Serialize(MakeHtmlPage(documentPath, docIndex, pageNumber, searchTerm, keepStopwords)), CONVERSION_ERROR);
		}

		public void GetHtmlPageClean(string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords)
		{
			string html;
			try
			{
				html = MakeHtmlPage(documentPath, docIndex, pageNumber, searchTerm, keepStopwords);
			}
			catch (Exception ex)
			{
				// A failure still answers with the text/html content type, and the body is the
				// JSON error text.
				html = JSONError.Get(CONVERSION_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
			}
			Write("text/html", Encoding.UTF8.GetBytes(html));
		}

		public string GetHitmap(string method, string documentPath, string searchTerm, bool keepStopwords)
		{
			return Callback(method, () =>
			{
				// Missing search terms become an empty array, so the manager never receives null.
				var hits = PreviewConsumptionManager.GetHitmapList(documentPath, Deserialize<string[]>(searchTerm) ?? new string[0], keepStopwords);
				// When there are no hits the body is empty, or cb() under JSONP, rather than an
				// empty JSON array.
				return hits.Count > 0 ? m_JsonSerializer.Serialize(hits.ToArray()) : string.Empty;
			}, HITMAP_ERROR);
		}

		public void GetPageThumbnail(string documentPath, int docIndex, int pageNumber, int width, int height, string snippetDocumentUri)
		{
			WriteImage(() =>
			{
				byte[] thumbnail;
				// A non-empty snippet URI replaces the document path, and the 1-based page number
				// becomes the 0-based index that the manager takes.
				PreviewConsumptionManager.GetThumbnailForPage(string.IsNullOrEmpty(snippetDocumentUri) ? documentPath : snippetDocumentUri,
					docIndex, pageNumber - 1, width, height, m_ResourcesUri, out thumbnail);
				return thumbnail;
			}, THUMBNAIL_ERROR);
		}

		public void GetDocumentThumbnail(string documentPath, int docIndex)
		{
			WriteImage(() =>
			{
				byte[] thumbnail;
				PreviewConsumptionManager.GetThumbnailForDocument(documentPath, docIndex, m_ResourcesUri, out thumbnail);
				return thumbnail;
			}, THUMBNAIL_ERROR);
		}

		public void GetResource(string resourceKey)
		{
			// The stylesheet skips WriteImage, which would label it with an image MIME type; every
			// other key is treated as image bytes.
			if (resourceKey == PreviewConsumptionManager.CSS_RESOURCE_KEY)
			{
				Write("text/css", PreviewConsumptionManager.GetResource(resourceKey, m_ResourcesUri));
				return;
			}
			WriteImage(() => PreviewConsumptionManager.GetResource(resourceKey, m_ResourcesUri), RESOURCE_ERROR);
		}

		/// <summary>The page's HTML (pageNumber is 1-based), highlighted when search terms are given.</summary>
		private string MakeHtmlPage(string documentPath, int docIndex, int pageNumber, string searchTerm, bool keepStopwords)
		{
			int pageIndex = pageNumber - 1;
			string html = PreviewConsumptionManager.GetHtmlPage(documentPath, docIndex, pageIndex, m_ResourcesUri,
				m_ResourcesUri + PreviewConsumptionManager.CSS_RESOURCE_KEY, null, true);
			// Here the search terms are a JSON object of string arrays, not the plain array that
			// the profile and hitmap operations read.
			var terms = Deserialize<Dictionary<string, string[]>>(searchTerm);
			if (terms != null && terms.Count > 0)
			{
				try
				{
					html = PreviewConsumptionManager.GetHighlightForPage(documentPath, docIndex, pageIndex, terms, html, keepStopwords);
				}
				catch (Exception ex)
				{
					// A highlighting failure is only logged, and the page is returned without
					// highlights.
					PreviewConsumptionManager.PreviewConsumptionLogger.Error(HIGHLIGHT_ERROR, ex);
				}
			}
			return html;
		}

		private T Deserialize<T>(string json) where T : class
		{
			// Null or empty input means no terms, so callers get null rather than an error.
			if (string.IsNullOrEmpty(json))
				return null;
			try
			{
				return m_JsonSerializer.Deserialize<T>(json);
			}
			catch (Exception ex)
			{
				// Malformed JSON becomes an ArgumentException carrying SERIALIZER_ERROR, with the
				// parser's exception as its inner exception; the calling operation's catch then
				// reports it.
				throw new ArgumentException(SERIALIZER_ERROR, ex);
			}
		}

		/// <summary>Runs an operation, turning an error into the JSON error text, and wraps the result for a JSONP callback.</summary>
		private static string Callback(string method, Func<string> operation, string errorMessage)
		{
			string result;
			try
			{
				result = operation();
			}
			catch (Exception ex)
			{
				result = JSONError.Get(errorMessage ?? GENERIC_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
			}
			// With method cb and result {"a":1}, the reply is cb({"a":1}); with no method, the raw
			// text is returned.
			return string.IsNullOrEmpty(method) ? result : method + "(" + result + ")";
		}

		private static void WriteImage(Func<byte[]> image, string errorMessage)
		{
			byte[] bytes = null;
			try
			{
				bytes = image();
			}
			catch (Exception ex)
			{
				// A thrown error leaves bytes null, so it is handled as a missing image.
				PreviewConsumptionManager.PreviewConsumptionLogger.Error(errorMessage, ex);
			}
			// A result shorter than 8 bytes is also treated as missing, which keeps
			// GetImageMimeType from indexing past the end. The reply is then a 404 with no body.
			if (bytes == null || bytes.Length < 8)
			{
				HttpContext.Current.Response.StatusCode = 404;
				return;
			}
			Write(GetImageMimeType(bytes), bytes);
		}

		private static void Write(string contentType, byte[] content)
		{
			var response = HttpContext.Current.Response;
			response.ContentType = contentType;
			// Null content still sets the content type but writes no body.
			if (content != null)
				response.OutputStream.Write(content, 0, content.Length);
		}

		/// <summary>
		/// Needs at least 8 bytes, or indexing throws. A header that matches no signature is
		/// reported as png rather than failing.
		/// </summary>
		private static string GetImageMimeType(byte[] imageArray)
		{
			const string _imgMimeType = "image/";
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < 8; i++)
			{
				// The uppercase X2 format must match the uppercase dictionary keys; for example, a
				// PNG header 89 50 4E 47 0D 0A 1A 0A gives 89504E470D0A1A0A.
				sb.Append(imageArray[i].ToString("X2"));
			}

			var headerCode = sb.ToString();

			// Dictionary order is not guaranteed, but the keys do not overlap, so at most one can
			// match.
			var imgType = M_TYPES.Where(type => headerCode.StartsWith(type.Key)).Select(e => e.Value).FirstOrDefault();

			if (!string.IsNullOrEmpty(imgType)) return _imgMimeType + imgType;

			return _imgMimeType + "png";
		}
	}
}
