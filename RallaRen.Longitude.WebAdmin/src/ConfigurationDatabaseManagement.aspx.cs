/*
 * On every load, postbacks included, removes the "TaskSuccess" session entry, then sets the page
 * title and the master subtitle to the same caption.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;



public class ConfigurationDatabaseManagement : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {   
    Session.Remove("TaskSuccess");
    SetCaptions();
  }

  private void SetCaptions()
  {
    Title = "Database Management";
    ((MasterPage)Master).SubTitle = "Database Management";
  }
}
