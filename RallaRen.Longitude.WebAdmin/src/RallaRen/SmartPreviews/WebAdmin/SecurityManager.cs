using System;
using System.Security.Principal;
using System.Web;
using RallaRen.Longitude.Administration;
using log4net;

namespace RallaRen.SmartPreviews.WebAdmin
{
    public class SecurityManager : ISecurityManager
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(SecurityManager));

        /// <summary>
        /// Determines if current user should be considered to be a Longitude administrator
        /// </summary>
        /// <returns>
        /// true if the user is the application pool account,
        /// the user is in the farm's administrators group
        /// or, when no such group is set, the user is in the Windows Local Administrators group
        /// </returns>
        public bool CurrentUserIsLongitudeAdmin()
        {
            // HttpContext.Current must be set, so this works only inside a request.
            IPrincipal user = HttpContext.Current.User;
            m_Log.Debug("CurrentUserIsLongitudeAdmin: current user = " + user.Identity.Name);

            // The account the site runs under always counts as an administrator.
            if (CurrentUserIsAppPoolAccount())
            {
                return true;
            }

            string adminRole = null;
            // If the farm settings cannot be read, the role stays null and the local administrator
            // check below decides.
            try
            {
                adminRole = FarmManager.CurrentFarm.AdministratorsGroup;
            }
            catch (Exception ex)
            {
                m_Log.Info("CurrentUserIsLongitudeAdmin. Could not get Longitude Administrator Group value from farm settings.", ex);
            }
            // A configured group replaces the local administrators check and is not added to it.
            if (!String.IsNullOrEmpty(adminRole))
            {
                return user.IsInRole(adminRole);
            }
            return UserIsLocalAdmin(user);

        }


        /// <summary>
        /// Determines if the currently logged in user is a member of the role specified in the parameters
        /// </summary>
        /// <param name="group">role the user should belong to</param>
        /// <returns>True if user is member of group</returns>
        public bool IsCurrentUserMemberOf(String group)
        {
            return HttpContext.Current.User.IsInRole(group);
        }
        /// <summary>
        /// Determine if the current request is for a page that requires authorization
        /// </summary>
        /// <returns>True if the requested page requires authorization</returns>
        public bool RequestedPageNeedsAuthorization()
        {
            // The prefix checks are case sensitive and assume the site runs at the root of its
            // host.
            string path = HttpContext.Current.Request.Url.LocalPath;
            //skip if the request is for javascript, images or style files since these
            //always need to be available. This keeps the files from being needlessly 
            //downloaded.
            if (path.StartsWith("/Scripts/") || path.StartsWith("/Images/") || path.StartsWith("/Styles/"))
            {
                return false;
            }

            // The access denied page itself needs no authorization, so a denied user can be shown
            // it.
            return !HttpContext.Current.Request.ServerVariables["SCRIPT_NAME"].EndsWith("AccessDenied.aspx");
        }
        private bool UserIsLocalAdmin(IPrincipal user)
        {
            return user.IsInRole(@"BUILTIN\Administrators");
        }

        private bool CurrentUserIsAppPoolAccount()
        {
            var user = HttpContext.Current.User.Identity;
            var currentWindowsUser = WindowsIdentity.GetCurrent();

            // The names are compared ignoring case, and a null process identity never matches.
            return currentWindowsUser != null && string.Compare(user.Name, currentWindowsUser.Name, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

    }
}
