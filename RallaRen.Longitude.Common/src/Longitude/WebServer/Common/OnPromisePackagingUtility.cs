namespace RallaRen.Longitude.WebServer.Common
{
	using System;

	public enum ReportingServiceStatus
	{
		/// <summary>
		/// Processing Stated
		/// </summary>
		Processing,

		/// <summary>
		/// Success, Data is Available in Report
		/// </summary>
		Success,

		/// <summary>
		/// Success, No Data in Report
		/// </summary>
		NoData
	}

	/// <summary>
	/// Current Supported Action
	/// </summary>
	public enum UserAction
	{
		Preview,
		Download,
		/// <summary>
		/// Explicit 999 keeps None apart from the implicit values 0 and 1, so adding actions later
		/// never shifts it.
		/// </summary>
		None = 999
	}

	/// <summary>
	/// Type of properties associated with items that requires fetching from data base
	/// </summary>
	[Flags]
	public enum DocumentProperties
	{
		/// <summary>
		/// Values are single bits so properties can be combined with bitwise OR; no member has the
		/// value 0 or 1.
		/// </summary>
		MostRelevantPage = 2,
		MostRelevantPageSummary = 4,
		PageCount = 8,
		RelevantPages = 16,
		Popularity = 32,
		DownloadCount = 64,
		PreviewCount = 128,
		RelevantKeywords = 256,
		ImageUrl = 512,
		FileName = 1024,
		Id = 2048
	}
}
