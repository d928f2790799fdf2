namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
    using System;
    using System.Web;
    using System.Web.Caching;
    using RallaRen.Longitude.WebServer.Common;

    /// <summary>Caches user action data to protect against the recording of multiple hits from the same user query. The data is only stored for a limited time
    /// to allow for the same user to press the same button at some later time.</summary>
    public class CachingPopularityVerifier : ICachingPopularityVerifier
    {
        /// <summary>The cache object to store user action data.</summary>
        private readonly Cache m_Cache;

        /// <summary>Default time for caching user action
        /// </summary>
        private static readonly TimeSpan ExpirationTime = new TimeSpan(0, 5, 0);

        /// <summary>Initializes a new instance of the <see cref="CachingPopularityVerifier"/> class.</summary>
        public CachingPopularityVerifier()
        {
            // Uses the process-wide ASP.NET cache, so entries are shared by all instances in the
            // application domain.
            m_Cache = HttpRuntime.Cache;
        }

        /// <summary>Determines whether the specified action by the user for the specified document can be processed.</summary>
        /// <param name="documentUri">Name of the document.</param>
        /// <param name="action">Type of the action.</param>
        /// <param name="userQueryHash">User query hash code</param>
        /// <returns><c>true</c> if the specified action can be processed; otherwise, <c>false</c>.</returns>
        public bool CanProcessAction(string documentUri, UserAction action, int userQueryHash)
        {
            // The same key is built as in CacheCurrentUserAction, so a recorded action blocks
            // repeats until it expires.
            string uniqueKey = GetUniqueKey(documentUri, action, userQueryHash);
            return m_Cache.Get(uniqueKey) == null;
        }
        /// <summary>Calculate unique key using document ID 
        /// then append action and query to it.</summary>
        /// <param name="documentUri">DocumentID.</param>
        /// <param name="action">action.</param>
        /// <param name="userQueryHash">userQueryHash.</param>
        /// <returns>string key.</returns>
        private string GetUniqueKey(string documentUri, UserAction action, int userQueryHash)
        {
            // Parts are joined with no separator, so different URI/action/hash splits could
            // produce the same key. The hash uses the invariant culture so it is formatted the
            // same in every culture.
            return documentUri + action.ToString() + userQueryHash.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Caches the specified action by the user for the specified document.</summary>
        /// <param name="documentUri">Name of the DocumentID.</param>
        /// <param name="action">Type of the action.</param>
        /// <param name="userQueryHash">User query hash code</param>
        public void CacheCurrentUserAction(string documentUri, UserAction action, int userQueryHash)
        {
            string uniqueKey = GetUniqueKey(documentUri, action, userQueryHash);
            // The expiry is absolute: five minutes after recording, and it is not extended by
            // further checks.
            DateTime absoluteExpiration = DateTime.Now.Add(ExpirationTime);
            // Cache.Add leaves an existing entry and its expiry unchanged instead of replacing it.
            // The stored value 1 is only a presence marker.
            m_Cache.Add(uniqueKey, 1, null, absoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
        }
    }
}
