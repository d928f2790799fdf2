/*
 * Notice page; each load sets the window title and the master subtitle to the same text.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class ConnectionRestored : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Farm Connection Restored";
        ((MasterPage)Master).SubTitle = "Farm Connection Restored";
    }
}
