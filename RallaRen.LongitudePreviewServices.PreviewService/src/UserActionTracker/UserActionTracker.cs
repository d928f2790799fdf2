using System;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.WebServer.Common;
using System.Text;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;

namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
    /// <summary>Handles user actions regarding currently viewing documents.</summary>
    public class UserActionTracker : IUserActionTracker
    {
        /// <summary>Handles logging.</summary>       
        private readonly ILongitudeLog m_Log;

        /// <summary>Handles retrieving user profiles.</summary>
        private readonly IUserProfileProviderFactory m_UserProfileProviderFactory;
      
        /// <summary>Tracker class to record popularity after duplication verification</summary>
        private readonly PopularityManager m_PopularityManager;

        /// <summary>Initializes a new instance of the <see cref="UserActionTracker"/> class.
        /// </summary>
        /// <param name="action">Document preview web service request with all necessary information about user and action</param>
        /// <param name="loader">Factory to get user profiles</param>
        public UserActionTracker(ActionData action, UnityContainerLoader loader)
            : this(action, loader.UserProfileProviderFactory, loader.LogManager)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="UserActionTracker"/> class.
        /// </summary>
        /// <param name="action">Document preview web service request with all necessary information about user and action</param>
        /// <param name="userProfileProviderFactory">Factory to get user profiles</param>        
        /// <param name="logManager">The log manager.</param>
        public UserActionTracker(ActionData action, IUserProfileProviderFactory userProfileProviderFactory, ILogManager logManager)
            :
                this(action, userProfileProviderFactory, logManager, new CachingPopularityVerifier())
        {
        }

        /// <summary>Initializes a new instance of the <see cref="UserActionTracker"/> class.
        /// </summary>
        /// <param name="action">Document preview web service request with all necessary information about user and action</param>
        /// <param name="userProfileProviderFactory">Factory to get user profiles</param>
        /// <param name="logManager">The log manager.</param>
        /// <param name="cachingPopularityVerifier">Caching user action duplication verifier class</param>
        public UserActionTracker(
            ActionData action, 
            IUserProfileProviderFactory userProfileProviderFactory, 
            ILogManager logManager, 
            ICachingPopularityVerifier cachingPopularityVerifier)
        {
            // ActionData supplies the document URL and keywords that LogUserAction reads later, so
            // it must be set before that call.
            ActionData = action;            
            m_UserProfileProviderFactory = userProfileProviderFactory;
            // The logger is created here, so logManager must not be null.
            m_Log = logManager.GetLogger(typeof(UserActionTracker));
            // Each tracker gets its own manager and lock, but the default verifier's cache is
            // process-wide, so duplicate suppression spans all trackers.
            m_PopularityManager = new PopularityManager(cachingPopularityVerifier);
        }

        /// <summary>Gets or sets the action data.</summary>
        public ActionData ActionData { get; set; }
        
        /// <summary>Calculates the user search query hash using user entered search keywords
        /// </summary>      
        /// <returns>The user query hash</returns>
        public int CalculateUserQueryHash(Guid user)
        {
            // Zero is returned when hashing fails, for example with null ActionData or keywords.
            // Such actions then share one duplicate key per document and action.
            int hashValue=0;
            try
            {
               var stringBufferKeywords = new StringBuilder();
               foreach (var keyword in ActionData.UserKeywords)
                {
                    // Keywords are joined with no separator, so ["ab","c"] and ["a","bc"] hash the
                    // same.
                    stringBufferKeywords.Append(keyword);
               }

               // String.GetHashCode can differ between processes and framework builds, so this
               // value is only suitable for short-lived in-process keys.
               hashValue=stringBufferKeywords.ToString().GetHashCode() ^ user.GetHashCode();
            }    
            catch (Exception ex)
            {
                m_Log.Error(string.Format("An error has occured during the calculating user hash. Error details: {0}", ex.Message));
            }
            return hashValue;
        }

        /// <summary>Logs the user action.</summary>
        /// <param name="userAction">The user action to log.</param>
        public void LogUserAction(UserAction userAction)
        {
            // Every failure, including user lookup, is logged and swallowed, so a tracking error
            // never reaches the caller.
            try
            {
                 // Get the user id.
                var userid = m_UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                
                // Update popularity.
                m_PopularityManager.UpdatePopularity(
                    ActionData.DocumentUrl,                       
                    userAction,
                     ActionData.UserKeywords,
                    CalculateUserQueryHash(userid),
                    userid);       
            }
            catch (Exception ex)
            {
                // Log the exception.
                m_Log.Error(ex);
            }
        }       
    }
}
