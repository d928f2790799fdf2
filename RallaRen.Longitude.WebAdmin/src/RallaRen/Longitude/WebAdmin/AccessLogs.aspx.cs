/*
 * Code-behind for the server log viewer. Before the page initializes, its precondition chain
 * checks the farm connection first, then checks for a running or unreported long-running task.
 * Page_Load shows the configured log import limit, and async postback errors are only logged.
 */
using RallaRen.Longitude.Administration;
using WebAdmin;
using System;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RallaRen.Longitude.WebAdmin
{

	public partial class AccessLogs : PageWithPreCondition 
	{
		private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (AccessLogs));
	    
		private int m_MaxImportLogsCount;

		protected ScriptManager scriptManager;
		protected Label maxImportLogsCountLabel;
		protected LogManagerControl LogManagerControl;

		protected override PagePreCondition PreCondition
		{
			get
			{
				return new RequireFarmConnectionPreCondition(new LongRunningTaskPreCondition());
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			Title = "View Server Logs";
			((MasterPage)Master).SubTitle = "View Server Logs";

			try
			{
				// A missing setting converts to 0 because Convert.ToInt32 of null returns 0. A
				// non-numeric value throws, is logged, and leaves the label text unchanged.
				m_MaxImportLogsCount = Convert.ToInt32(ConfigurationManager.AppSettings["maxImportLogsCount"]);
				maxImportLogsCountLabel.Text = m_MaxImportLogsCount.ToString();
            }
			catch (Exception ex)
			{
                m_Log.Error("Page_Load. Exception.", ex);
            }
		}

		protected void returnButton_Click(object sender, EventArgs e)
		{
			Response.Redirect("Administration.aspx");
		}

		protected void scriptManager_OnAsyncPostBackError(object sender, AsyncPostBackErrorEventArgs e)
		{
			m_Log.Error("scriptManager_OnAsyncPostBackError", e.Exception);
		}
	}
}
