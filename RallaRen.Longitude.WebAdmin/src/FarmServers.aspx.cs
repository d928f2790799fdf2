/*
 * Shows the current farm's import servers in a grid, reachable only when a farm is connected and
 * configured and no long-running task blocks it, with a button back to the administration page.
 */
using log4net;
using RallaRen.Longitude.WebAdmin;
using System;
using RallaRen.Longitude.Administration;

public class FarmServers : PageWithPreCondition
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(FarmServers));

    protected System.Web.UI.WebControls.Label ErrorLabel;
    protected System.Web.UI.WebControls.GridView serversGrid;

    protected override PagePreCondition PreCondition
    {
        get
        {
            return new RequireFarmConnectionPreCondition(new RequireConfiguredFarmPreCondition(
                new LongRunningTaskPreCondition()));
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Farm Servers";
        ((MasterPage)Master).SubTitle = "Farm Servers";

        try
        {
            serversGrid.DataSource = FarmManager.CurrentFarm.ImportServers;
            serversGrid.DataBind();
        }
        catch (Exception ex)
        {
            m_Log.Error("Page_Load. Error.", ex);
            // Newlines in the exception text become <br/> tags so a multi-line message keeps its
            // lines, and the grid is hidden in favour of the label.
            ErrorLabel.Text = ex.Message.Replace("\n", "<br/>");
            ErrorLabel.Visible = true;
            serversGrid.Visible = false;
        }
    }

    protected void returnButton_Click(object sender, EventArgs e)
    {
        Response.Redirect("Administration.aspx");
    }
}
