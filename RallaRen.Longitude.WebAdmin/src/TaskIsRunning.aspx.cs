/*
 * Shows the state of the shared long-running task. Page_Load reads
 * LongRunningTask.Instance.IsRunning on each request and picks one of two render paths. While the
 * task runs, the page lists its progress messages and reloads itself. When the task has succeeded,
 * the page stores a flag in Session and sends the user back to the page that started the task.
 * When it has failed, the page shows the error with a link to administration.
 */
using log4net;
using RallaRen.Longitude.WebAdmin;
using System;
using System.Drawing;
using WebAdmin.Classes;

public class TaskIsRunning : System.Web.UI.Page
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(TaskIsRunning));

    private const string TaskIsRunningProgressText = "Long-running task in progress";
    private const string RunningTaskDescriptionTemplate =
        "You will be automatically redirected to the page that initiated the task after the task is completed. ";
    /// <summary>
    /// The script reloads this page after 2500 ms, so Page_Load runs again and picks up new
    /// messages or the end of the task.
    /// </summary>
    private const string RefreshScriptText =
        "<script language=\"javascript\" type=\"text/javascript\">setTimeout(\"location.href='TaskIsRunning.aspx'\", 2500);</script>";

    protected System.Web.UI.WebControls.Label taskProgressLabel;
    protected System.Web.UI.WebControls.Label descriptionLabel;
    protected System.Web.UI.HtmlControls.HtmlGenericControl lnkAdministration;
    protected System.Web.UI.WebControls.Panel progressAnimationPanel;

    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Long-running task information";

        if (LongRunningTask.Instance.IsRunning)
        {
            RenderTaskRunning();
        }
        else
        {
            RenderTaskCompleted();
        }
    }

    private void RenderTaskRunning()
    {
        m_Log.Debug("RenderTaskRunning");
        ((MasterPage)Master).SubTitle = "Task is running";

        taskProgressLabel.Text = TaskIsRunningProgressText;
        // With no arguments, string.Format returns the template as it is; the messages below are
        // appended to it as HTML.
        descriptionLabel.Text = string.Format(RunningTaskDescriptionTemplate);

        // Each optional message is added only when it is not empty, so no blank lines appear.
        if (!string.IsNullOrEmpty(LongRunningTask.Instance.CurrentActionMessage))
        {
            descriptionLabel.Text += string.Format("<br/><br/><b>Current action:</b> {0}",
                LongRunningTask.Instance.CurrentActionMessage);
        }
        if (!string.IsNullOrEmpty(LongRunningTask.Instance.EstimatedTimeMessage))
        {
            descriptionLabel.Text += string.Format("<br/>{0}", LongRunningTask.Instance.EstimatedTimeMessage);
        }
        if (!string.IsNullOrEmpty(LongRunningTask.Instance.ProgressMessage))
        {
            descriptionLabel.Text += string.Format("<br/><br/>{0}", LongRunningTask.Instance.ProgressMessage);
        }

        progressAnimationPanel.Visible = true;
        // The script is registered under a fixed key, so it is added only once per request.
        ClientScript.RegisterClientScriptBlock(typeof(TaskIsRunning), "RefreshScript", RefreshScriptText);
    }

    private void RenderTaskCompleted()
    {
        m_Log.Debug("RenderTaskCompleted");
        ((MasterPage) Master).SubTitle = "Task completed";
        if (LongRunningTask.Instance.LastTaskSuccess)
        {
            m_Log.Debug("RenderTaskCompleted: last task successfull");
            // Read and removed by the originating page, for example FarmConnection, to show that
            // the task succeeded.
            Session["TaskSuccess"] = true;
            // This Redirect ends the response, so the statements after the if/else do not run on
            // the success path.
            Response.Redirect(LongRunningTask.Instance.OriginatorUrl);
        }
        else
        {
            m_Log.Debug("RenderTaskCompleted: last task failed");
            taskProgressLabel.Text = "Long-running task failed";
            descriptionLabel.ForeColor = Color.Red;
            // When no exception is stored, a generic message is shown instead. In both cases the
            // administration link appears, so the user can leave this page.
            var ex = LongRunningTask.Instance.LastError;
            if (ex != null)
            {
                descriptionLabel.Text = ex.Message;
                lnkAdministration.Visible = true;
            }
            else
            {
                descriptionLabel.Text = "Unknown error occured.";
                lnkAdministration.Visible = true;
            }
        }
        progressAnimationPanel.Visible = false;
    }
}
