using System;
using System.Collections.Generic;
using RallaRen.Longitude.WebServer.Common;

namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
    /// <summary>
    /// Manager for the popularity.
    /// </summary>
    public class PopularityManager
    {
        /// <summary>
        /// The provider instance to verify that user actions are valid.
        /// </summary>
        private readonly ICachingPopularityVerifier m_ActionVerifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="PopularityManager"/> class.
        /// </summary>
        /// <param name="actionVerifier">The action verifier to use.</param>
        public PopularityManager(
            ICachingPopularityVerifier actionVerifier)
         
        {
            // The verifier decides which repeats are dropped. With the default one, this is a
            // 5-minute window per document, action and query hash.
            m_ActionVerifier = actionVerifier;
        }

        /// <summary>
        /// Updates the popularity data associated with a given document URL.
        /// </summary>
        /// <param name="documentUri">The document URL.</param>
        /// <param name="action">The action associated with the given document.</param>
        /// <param name="concepts">Keywords, user entered to find the documents</param>
        /// <param name="userQueryHash">User + Query hash code</param>
        /// <param name="userId">User ID.</param>
        public void UpdatePopularity(
            string documentUri,
            UserAction action, 
            List<string> concepts, 
            int userQueryHash,
            Guid userId)
        {
            //To prevent recording of multiple actions by the same user separately updating Popularity using the same synchronization object(not necessarily , because of worker threads).
            lock (this)
            {
                //Check to see if the same action exists on this document for this user query within a short time.
                if (!m_ActionVerifier.CanProcessAction(
                    documentUri,
                    action,                    
                    userQueryHash))
                    return;

                //Store the key which uses document ID and user query hash for a very short amount of time.
                m_ActionVerifier.CacheCurrentUserAction(
                    documentUri,
                    action,                  
                    userQueryHash);                
            }
        }
    }
}
