/*
 * Declares an export of notebook pages into a byte array, given a download proxy.
 */
using RallaRen.Library.Entities;
using RallaRen.Longitude.Common.FileDownload;
using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
	internal interface IExportWorker
	{
		byte[] Export(List<NotebookPage> pages, IDownloadProxy downloadProxy);
	}
}
