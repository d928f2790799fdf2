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
