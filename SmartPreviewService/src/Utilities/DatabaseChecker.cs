using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;

namespace SmartPreviewService.Utilities
{
    public class DatabaseChecker : IDatabaseChecker
    {
        /// <summary>
        /// Empty by design: the comment below gives the reason no sync is needed.
        /// </summary>
        public void CheckDatabaseStatus()
        {
            // intentionaly empty.
            // No data with which the search profile has to be synced.
            // Everything is downloaded on the fly from the backend service.
        }
    }

    public class DownloadFile : RallaRen.Longitude.Common.FileDownload.IDownloadProxy
    {
        /// <summary>
        /// Accepts every URI and returns an empty descriptor, so nothing is ever actually
        /// downloaded.
        /// </summary>
        public bool CanHandle(System.Uri uri)
        {
            return true;
        }

        public RallaRen.Longitude.Common.FileDownload.FileDescriptor Download(System.Uri uri)
        {
            return new RallaRen.Longitude.Common.FileDownload.FileDescriptor();
        }
    }
}
