/*
 * Lets an administrator view and change the local import server's CPU usage level and its
 * offline/online mode. Page_Load reads the current farm and its local import server on every
 * request. On first load it copies the server's values into the radio list and check boxes, and on
 * every request it emits the mode and running state as client script functions.
 * UpdateCpuUsageValue, called by the hosting page, writes the selections back through the farm.
 * The custom validator rejects a state where neither mode is checked.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using log4net;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Administration;

namespace WebAdmin.Controls
{
    public class CpuUsageControl : UserControl
    {
        /// <summary>
        /// The doubled braces are escapes for string.Format, so the output has single braces and
        /// only {0} is filled in.
        /// </summary>
        private const string ServerModeScript = "\r\n    function getServerMode() {{\r\n        return {0};\r\n}}\r\n";
        private const string IsServerStoppedScript = "\r\n    function isServerStopped() {{\r\n        return {0};\r\n}}\r\n";
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ServiceManagerControl));
        private Farm m_Farm;
        private ImportServer m_CurrentImportServer;

        protected UpdatePanel upCpuUsage;
        protected Label Label1;
        protected CheckBox chbOfflineMode;
        protected CheckBox chbOnlineMode;
        protected CustomValidator vSelected;
        protected Label lblHeader;
        protected RadioButtonList rblCpuValues;

        /// <summary>
        /// Maps the selected radio item to a fixed CPU fraction: index 1 gives 0.5, index 2 gives
        /// 1.0, and index 0 or no selection (-1) falls through to 0.3. It needs Page_Load to have
        /// set m_CurrentImportServer earlier in the same request.
        /// </summary>
        public void UpdateCpuUsageValue()
        {
            switch (rblCpuValues.SelectedIndex)
            {
                case 1:
                    m_CurrentImportServer.CpuUsage = 0.5f;
                    break;
                case 2:
                    m_CurrentImportServer.CpuUsage = 1f;
                    break;
                default:
                    m_CurrentImportServer.CpuUsage = 0.3f;
                    break;
            }

            // If neither box is checked, ServerMode keeps its previous value;
            // CheckBoxesOnServerValidate marks that state as invalid.
            if (chbOfflineMode.Checked && chbOnlineMode.Checked)
            {
                m_CurrentImportServer.ServerMode = ImportServerMode.Both;
            }
            else if (chbOfflineMode.Checked)
            {
                m_CurrentImportServer.ServerMode = ImportServerMode.Offline;
            }
            else if (chbOnlineMode.Checked)
            {
                m_CurrentImportServer.ServerMode = ImportServerMode.Online;
            }

            try
            {
                // Failures are logged and swallowed, so the caller gets no signal that the update
                // did not persist.
                m_Farm.UpdateServer(m_CurrentImportServer);
            }
            catch (Exception ex)
            {
                m_Log.Error(null, ex);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Both fields are read again on every request, postbacks included, because they are
            // not kept between requests.
            m_Farm = FarmManager.CurrentFarm;
            m_CurrentImportServer = m_Farm.LocalImportServer;

            // This runs only on first load, so a postback keeps the user's selections from view
            // state instead of overwriting them with the stored values.
            if (!IsPostBack)
            {
                RenderCpuUsageStatus();
                RenderServerMode();
            }

            // Registered on every request, including postbacks, so the client functions reflect
            // the server as read in this request; the mode enum is emitted as its integer value.
            Page.ClientScript.RegisterStartupScript(GetType(), "servermode", string.Format(ServerModeScript, (int)m_CurrentImportServer.ServerMode), true);
            // The bool is lowercased because C# prints True/False, while script needs the literals
            // true/false.
            Page.ClientScript.RegisterStartupScript(GetType(), "serverstopped", string.Format(IsServerStoppedScript, (m_CurrentImportServer.Status == ServerStatus.Running).ToString().ToLowerInvariant()), true);
        }

        /// <summary>
        /// Reverses the mapping in UpdateCpuUsageValue using ranges, so any stored value lands on
        /// an item. For example, 0.4 falls in (0.3, 0.5], selects item 1 and is saved back as 0.5;
        /// any value of 0.3 or less selects item 0. The list must hold at least three items.
        /// </summary>
        private void RenderCpuUsageStatus()
        {
            try
            {
                if (m_CurrentImportServer.CpuUsage > 0.5f)
                {
                    rblCpuValues.Items[2].Selected = true;
                }
                else if (m_CurrentImportServer.CpuUsage > 0.3f && m_CurrentImportServer.CpuUsage <= 0.5f)
                {
                    rblCpuValues.Items[1].Selected = true;
                }
                else
                {
                    rblCpuValues.Items[0].Selected = true;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("RenderCpuUsageStatus. Error: ", ex);
            }
        }

        private void RenderServerMode()
        {
            try
            {
                // Any other mode value leaves both boxes unchecked, and the validator would then
                // reject that state on submit.
                switch (m_CurrentImportServer.ServerMode)
                {
                    case ImportServerMode.Both:
                        chbOfflineMode.Checked = true;
                        chbOnlineMode.Checked = true;
                        break;
                    case ImportServerMode.Offline:
                        chbOfflineMode.Checked = true;
                        break;
                    case ImportServerMode.Online:
                        chbOnlineMode.Checked = true;
                        break;
                }

            }
            catch (Exception ex)
            {
                m_Log.Error("RenderServerMode. Error: ", ex);
            }
        }
        
        /// <summary>
        /// The input is valid when at least one of the two mode boxes is checked.
        /// </summary>
        protected void CheckBoxesOnServerValidate(object source, ServerValidateEventArgs args)
        {
            m_Log.Debug("Server mode control validation started");

            if(!chbOfflineMode.Checked && !chbOnlineMode.Checked)
            {
                args.IsValid = false;
            }
            else
            {
                args.IsValid = true;
            }

            m_Log.DebugFormat("Server mode control validation finished. Valid: {0}", args.IsValid);
        }
    }
}
