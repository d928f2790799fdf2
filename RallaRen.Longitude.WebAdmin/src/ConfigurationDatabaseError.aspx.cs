/*
 * Error page that only sets its window title and the master page's subtitle on each load.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using log4net;


public partial class ConfigurationDatabaseError : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {
      Title = "Longitude Settings Error";
      ((MasterPage)Master).SubTitle = "Longitude settings error";  
  }

  private static readonly ILog m_Log = LogManager.GetLogger(typeof(WebAdmin.FarmConfigurationError));
}
