/*
 * Serves the access-denied page and adds a login-as-another-user switch on top of HTTP
 * authentication. Page_Load sends administrators to the site root. Otherwise, a request flagged
 * anotheruser=true goes to LoginAsAnotherUser, and any other request renders the page. Two cookies
 * carry state between requests: the user name seen on the first switch request, and a count of the
 * 401 responses sent. A later request under a different name ends at Administration.aspx. The same
 * name, after three 401s, falls through to RenderPage, which expires both cookies.
 */
using System;
using System.Web;

using RallaRen.SmartPreviews.WebAdmin;
using Unity;
using Unity.Integration.Web;

namespace RallaRen.Longitude.WebAdmin
{
    #region Access Denied

    public partial class AccessDenied : System.Web.UI.Page
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (AccessDenied));

        /// <summary>
        /// Holds the user name recorded on the first switch request; later requests compare against
        /// it.
        /// </summary>
        private readonly string PreviousUserCookieName = "previousUser";

        /// <summary>
        /// Counts how many 401 responses the switch has sent so far.
        /// </summary>
        private readonly string NumberOfLoginsAsAnotherUserCookieName = "numberOfLoginsAsAnotherUser";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Response.Redirect with one argument ends the request, so an administrator never
            // reaches the switch logic below.
            if (Application.GetContainer().Resolve<ISecurityManager>().CurrentUserIsLongitudeAdmin())
            {
                Response.Redirect("/");
            }

            // If this query string field is present that means that user is trying to Login as a different user.
            if (IsLoginAsAnotherUser())
            {
                LoginAsAnotherUser();
            }
            else
            {
                RenderPage();
            }
        }

        private bool IsLoginAsAnotherUser()
        {
            // The Request indexer searches query string, form, cookies and server variables, so
            // the flag can come from any of them. Only the exact lowercase string "true" counts;
            // "True" or "1" returns false.
            var value = Request["anotheruser"];

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (value == "true")
            {
                return true;
            }

            return false;
        }

        private void LoginAsAnotherUser()
        {
            m_Log.Debug("LoginAsAnotherUser. Start.");

            var prevUserCookie = Request.Cookies[PreviousUserCookieName];

            // A missing or empty cookie marks the first request of a switch.
            if (prevUserCookie == null || string.IsNullOrEmpty(prevUserCookie.Value))
            {
                m_Log.Debug("LoginAsAnotherUser. prevUserCookie doesn't exist");

                // Need to create a cookie that stores the current user name.
                // Clicking the link again will store a new cookie with the new user name.
                Response.Cookies.Add(new HttpCookie(PreviousUserCookieName, CurrentUserName()));
                // The counter normally starts at 1 here; if a counter cookie is already present,
                // its value is incremented instead.
                IncrementNumberOfRequests();
                SendUnauthorized();

                return;
            }

            m_Log.Debug("LoginAsAnotherUser. prevUserCookie exists");

            // A name different from the one saved on the first request means the browser now
            // authenticates as someone else, so the switch is finished.
            if (prevUserCookie.Value != CurrentUserName())
            {
                m_Log.Debug("LoginAsAnotherUser. Logged in as different user. Redirecting to Administration.aspx");

                Response.Redirect("Administration.aspx");
                return;
            }

            m_Log.Debug("LoginAsAnotherUser. Same user.");

            int numberOfRequests = GetNumberOfRequests();

            // Trace for the same user: the first request set the count to 1, and the next two
            // raise it to 2 and 3, each with another 401. The fourth request sees 3 and renders
            // the page, so the same name gets three 401s before the page gives up.
            if (numberOfRequests < 3)
            {
                m_Log.Debug("LoginAsAnotherUser. Same user. Num of requests < 3");

                IncrementNumberOfRequests();
                SendUnauthorized();
            }
            else
            {
                m_Log.Debug("LoginAsAnotherUser. Same user. Num of requests == 3");

                RenderPage();
            }
        }

        /// <summary>
        /// Ends the response, so no statement after a call to this method runs in the same request.
        /// </summary>
        private void SendUnauthorized()
        {
            //Close a connection here.
            Response.AppendHeader("Connection", "close");

            Response.StatusCode = 401;
            Response.Clear();

            Response.Write("401 UNAUTHORIZED");
            Response.End();
        }

        /// <summary>
        /// Increments number of logins - number of times that we send a 401 response to a browser.
        /// </summary>
        private void IncrementNumberOfRequests()
        {
            int res;
            var numLoginAsCookie = Request.Cookies[NumberOfLoginsAsAnotherUserCookieName];

            if (numLoginAsCookie == null || string.IsNullOrEmpty(numLoginAsCookie.Value))
            {
                res = 1;
            }
            else
            {
                // A non-numeric cookie value makes Convert.ToInt32 throw FormatException;
                // GetNumberOfRequests behaves the same way.
                res = Convert.ToInt32(numLoginAsCookie.Value) + 1;
            }

            m_Log.Debug("IncrementNumberOfRequests. Result after increment = " + res.ToString());

            Response.Cookies.Add(new HttpCookie(NumberOfLoginsAsAnotherUserCookieName, res.ToString()));
        }

        /// <summary>
        /// Retrieves number of logins - number of times that we send a 401 response to a browser.
        /// </summary>
        private int GetNumberOfRequests()
        {
            var numLoginAsCookie = Request.Cookies[NumberOfLoginsAsAnotherUserCookieName];

            if (numLoginAsCookie == null || string.IsNullOrEmpty(numLoginAsCookie.Value))
            {
                m_Log.Debug("GetNumberOfRequests. Result = 0");
                return 0;
            }

            m_Log.Debug("GetNumberOfRequests. Result = " + numLoginAsCookie);

            return Convert.ToInt32(numLoginAsCookie.Value);
        }

        /// <summary>
        /// Returns current username.
        /// </summary>
        private string CurrentUserName()
        {
            return Context.User.Identity.Name;
        }

        /// <summary>
        /// Renders page as usually.
        /// </summary>
        private void RenderPage()
        {
            Title = "Access denied";
            ((MasterPage)Master).SubTitle = "Access denied";

            // Expiring both cookies resets the switch, so the next anotheruser request starts
            // again from the first step.
            CleanCookie(PreviousUserCookieName);
            CleanCookie(NumberOfLoginsAsAnotherUserCookieName);
        }

        /// <summary>
        /// Sets cookie expiration to past.
        /// </summary>
        private void CleanCookie(string name)
        {
            var cookie = Request.Cookies[name];

            if (cookie != null)
            {
                // A past expiry date tells the browser to drop the cookie once this copy is sent
                // back. When the request has no such cookie, nothing is sent.
                cookie.Expires = DateTime.Now.AddDays(-1d);
                Response.Cookies.Add(cookie);
            }
        }
    }

    #endregion
}
