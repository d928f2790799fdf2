/*
 * Declares a check of whether a document action can be processed, keyed by the document URI, the
 * action and a user query hash.
 */
using RallaRen.Longitude.WebServer.Common;

namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
	public interface ICachingPopularityVerifier
	{
        bool CanProcessAction(string documentUri, UserAction action, int userQueryHash);
        /// <summary>
        /// Records the current action in the cache under the same key.
        /// </summary>
        void CacheCurrentUserAction(string documentUri, UserAction action, int userQueryHash);
	}
}
