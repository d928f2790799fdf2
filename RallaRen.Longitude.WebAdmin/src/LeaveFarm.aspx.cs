/*
 * Confirmation page for leaving the farm. Continue starts a background LeaveFarmTask on the
 * current farm, with Administration.aspx as the page to return to, and then redirects there.
 * Cancel only redirects.
 */
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.WebAdmin;
using log4net;
using System;
using System.Threading;
using WebAdmin.Classes;

public class LeaveFarm : PageWithPreCondition
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(LeaveFarm));

    protected System.Web.UI.WebControls.Button cancelButton;
    protected System.Web.UI.WebControls.Button continueButton;

    protected override PagePreCondition PreCondition
    {
        // A farm connection is required and no task may be running.
        get { return new RequireFarmConnectionPreCondition(new LongRunningTaskPreCondition()); }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Leave Smart Previews Farm";
        ((MasterPage)Master).SubTitle = "Leave Smart Previews Farm?";
    }

    protected void continueButton_Click(object sender, EventArgs e)
    {
        try
        {
            // The leave runs in the background; Administration.aspx is where the user returns when
            // it ends.
            LongRunningTask.Instance.RunTask(new LeaveFarmTask(FarmManager.CurrentFarm), "Administration.aspx");

            // The one-argument Redirect ends the response, which raises ThreadAbortException; the
            // first catch below receives it and logs it.
            Response.Redirect("Administration.aspx");
        }
        catch (ThreadAbortException ex)
        {
            m_Log.Error("Leave farm thread aborted.", ex);
        }
        catch (Exception ex)
        {
            // Other failures, such as one while starting the task, are only logged, and the user
            // stays on this page.
            m_Log.Error("Continue button click. Exception.", ex);
        }
    }

    protected void cancelButton_Click(object sender, EventArgs e)
    {
        Response.Redirect("Administration.aspx");
    }
}
