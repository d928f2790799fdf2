/*
 * Resolves the current user's profile ID and display name through the SharePoint User Profile
 * service, finding the profile by the nameidentifier claim of the thread's claims identity. Errors
 * are logged rather than thrown in most paths: GetUserId falls back to Guid.Empty, and
 * GetUserDisplayName falls back from PreferredName to "first last" and then to the raw claim
 * value.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security.Claims;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.Longitude.Logging;
using Unity;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    /// <summary>
    /// SharePoint-specific implementation of <see cref="IUserProfileProvider"/>.
    /// </summary>
    internal class SharePointUserProfileProvider : IUserProfileProvider
    {
        /// <summary>
        /// Claim type whose value is used as the account name for the profile lookup.
        /// </summary>
        private const string ClaimName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

        /// <summary>
        /// The static logger is built from a fresh Unity container configured from the "unity"
        /// section when the type initializes; a failure there surfaces as
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly ILongitudeLog m_Log = UnityHelper.GetUnityContainer().Resolve<ILogManager>().GetLogger(typeof(SharePointUserProfileProvider));

        /// <summary>
        /// Get the ID of the user.
        /// </summary>
        /// <returns>User ID.</returns>
        public Guid GetUserId()
        {
            // Stays Guid.Empty when no ProfileLoader is available or when any step below throws.
            Guid userId = Guid.Empty;

            try
            {
                ProfileLoader profileLoader = ProfileLoader.GetProfileLoader(SPServiceContext.Current);

                if (profileLoader != null)
                {
                    // This cast is inside the try block, so a non-claims identity is logged and
                    // Guid.Empty is returned; a missing claim leaves currentUser null.
                    string currentUser = ((ClaimsIdentity)Thread.CurrentPrincipal.Identity)
                        .Claims
                        .Where(c => c.Type == ClaimName)
                        .Select(c => c.Value)
                        .FirstOrDefault();

                    UserProfile profile = profileLoader.GetUserProfileManager().GetUserProfile(currentUser);
                    userId = profile.ID;
                }
            }
            catch (Exception e)
            {
                m_Log.Error("An error has occured during the retrieving user profile ID.", e);
            }

            return userId;
        }

        /// <summary>
        /// Get the display name of the user.
        /// </summary>
        /// <returns>User's display name.</returns>
        public string GetUserDisplayName()
        {
            string userName = null;
            // Unlike GetUserId, the claim is read outside the try block, so an
            // InvalidCastException for a non-claims identity reaches the caller.
            string currentUser = ((ClaimsIdentity)Thread.CurrentPrincipal.Identity)
                        .Claims
                        .Where(c => c.Type == ClaimName)
                        .Select(c => c.Value)
                        .FirstOrDefault();
            try
            {
                ProfileLoader profileLoader = ProfileLoader.GetProfileLoader(SPServiceContext.Current);

                // When no ProfileLoader is available, nothing below runs and the method returns
                // null.
                if (profileLoader != null)
                {
                    UserProfile profile = profileLoader.GetUserProfileManager().GetUserProfile(currentUser);

                    const string preferredNameProperty = "PreferredName";
                    const string firstNameProperty = "FirstName";
                    const string lastNameProperty = "LastName";

                    UserProfileValueCollection preferredNameValue = profile[preferredNameProperty];
                    // PreferredName is used only when both the collection and its Value are
                    // non-null.
                    if (preferredNameValue != null && preferredNameValue.Value != null)
                    {
                        userName = (string)preferredNameValue.Value;
                    }
                    else
                    {
                        //Fallback variant for the case PreferredName is empty or null.
                        m_Log.Error(string.Format("Cannot retrieve PreferredName for user {0}. Trying to get first/last name.", currentUser));
                        UserProfileValueCollection firstName = profile[firstNameProperty];
                        UserProfileValueCollection lastName = profile[lastNameProperty];

                        // Both names must be present; a single missing part sends the code to the
                        // claim-value fallback.
                        if (firstName != null && firstName.Value != null && lastName != null && lastName.Value != null)
                        {
                            // The collections themselves are formatted, so the text comes from
                            // their ToString.
                            userName = string.Format("{0} {1}", firstName, lastName);
                        }
                        else
                        {
                            m_Log.Error(string.Format("Cannot retrieve first and/or last name for user {0}. Using \"{0}\" instead.", currentUser));
                            //Last fallback variant for the case FirstName and LastName are empty or null. Use current user's id as a display name.
                            userName = currentUser;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_Log.Error(string.Format("An error occured during retrieval of user display name for user \"{0}\".", currentUser), e);
                //Last fallback variant for the case of any unexpected error.
                userName = currentUser;
            }

            return userName;
        }
    }
}
