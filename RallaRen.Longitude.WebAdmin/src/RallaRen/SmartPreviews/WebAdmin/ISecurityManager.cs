using System;

namespace RallaRen.SmartPreviews.WebAdmin
{
    /// <summary>
    /// Answers the authorization questions for the current request. An implementation may allow
    /// everyone.
    /// </summary>
    public interface ISecurityManager
    {
        /// <summary>
        /// Determines if current user should be considered to be a Longitude administrator
        /// </summary>
        /// <returns>True if the current user is an administrator</returns>
        bool CurrentUserIsLongitudeAdmin();


        /// <summary>
        /// Determines if the currently logged in user is a member of the role specified in the parameters
        /// </summary>
        /// <param name="group">role the user should belong to</param>
        /// <returns>True if user is member of group</returns>
        bool IsCurrentUserMemberOf(String group);
        /// <summary>
        /// Determine if the current request is for a page that requires authorization
        /// </summary>
        /// <returns>True if the requested page requires authorization</returns>
        bool RequestedPageNeedsAuthorization();
    }
}
