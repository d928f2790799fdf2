using Newtonsoft.Json;

namespace SmartPreviewService.Fetchers.iManage.Models
{
	/// <summary>
	/// Models data property from document information object
	/// </summary>
	public class DocumentData
	{
		/// <summary>
		/// data property from iManger API response
		/// </summary>
		[JsonProperty("data")]
		public Document Document { get; set; }
	}

	/// <summary>
	/// Maps the document details inside "data"; only the extension is read.
	/// </summary>
	public class Document
	{
		/// <summary>
		/// Document extension
		/// </summary>
		[JsonProperty("extension")]
		public string Extension { get; set; }
	}
}
