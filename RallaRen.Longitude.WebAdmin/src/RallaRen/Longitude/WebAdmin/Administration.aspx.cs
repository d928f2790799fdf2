/*
 * Code-behind for the central administration menu. Its precondition chain rejects running or
 * unreported long-running tasks, then requires a farm connection. OnLoad sets the titles, sets
 * IsLicenseValid to true and calls InitLinkList. InitLinkList deactivates five of the six admin
 * links (all but the leave-farm link), but only when the license flag is false. With the flag set
 * to true just before the call, it returns without touching any link.
 */
using System;
using System.Web.UI.HtmlControls;

using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
    public partial class Administration: PageWithPreCondition
    {
        #region Constants

        private const string Inactivelink = "inactiveLink";
        private const string CentralAdministrationTitle = "Central Administration";

        #endregion

        #region Dependent Components

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (Administration));

        #endregion

        #region Protected fields

        protected HtmlAnchor m_EditProfileLink;
        protected HtmlAnchor m_FarmServersLink;
        protected HtmlAnchor m_ManageDatabasesInFarm;
        protected HtmlAnchor m_ManageServiceLink;
        protected HtmlAnchor m_AccessLogsLink;
        protected HtmlAnchor m_LeaveFarmLink;

        #endregion

        /// <summary>
        /// Represents global on premise license state. Used to disable administration links that are not allowed
        /// when a license is not valid. 
        /// This state is evaluated once at the moment of page loading.
        /// </summary>
        public bool IsLicenseValid { get; private set; }

        #region Other Methods

        protected override PagePreCondition PreCondition
        {
            get
            {
                // The order is the reverse of AccessLogs. Because Redirect ends the request, a
                // running task sends the user to TaskIsRunning.aspx even when the farm is also
                // disconnected.
                return new LongRunningTaskPreCondition(new RequireFarmConnectionPreCondition());
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Title = CentralAdministrationTitle;
            ((MasterPage) Master).SubTitle = CentralAdministrationTitle;

            IsLicenseValid = true;
            InitLinkList();
            
        }

        private void InitLinkList()
        {
            Farm farm = FarmManager.GetFarm(ServerSettings.Current.Database);
            if (IsLicenseValid)
            {
                return;
            }

            //Set empty urls for all disabled administration links.
            DeactivateLink(m_EditProfileLink);
            DeactivateLink(m_AccessLogsLink);
            DeactivateLink(m_FarmServersLink);
            DeactivateLink(m_ManageServiceLink);
            DeactivateLink(m_ManageDatabasesInFarm);
        }

        private static void DeactivateLink(HtmlAnchor linkControl)
        {
            // An empty HRef clears the link target, and the inactiveLink CSS class marks the
            // anchor for styling.
            linkControl.HRef = string.Empty;
            linkControl.Attributes["class"] = Inactivelink;
        }
        

        #endregion
	}
}
