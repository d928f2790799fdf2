using System;
using RallaRen.Longitude.WebAdmin;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using RallaRen.Longitude.WebAdmin.Mvc.Infrastructure;
using RallaRen.SmartPreviews.WebAdmin;
using RallaRen.SmartPreviews.WebAdmin.Classes;
using Microsoft.Data.SqlClient;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using Unity.Integration.Web;
using log4net;
using log4net.Config;

public class Global : HttpApplication
{
    public static void RegisterRoutes(RouteCollection routes)
    {
        routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
        routes.IgnoreRoute("{resource}.aspx/{*pathInfo}");
        routes.IgnoreRoute("favicon.ico");
        routes.MapRoute("Default", "{controller}/{action}", new { controller = "Home" });
        // After the MVC route, so that MVC's links are not generated as "/?action=...".
        routes.MapPageRoute("DefaultUrl", "", "~/Default.aspx");
    }

    void Application_Start(object sender, EventArgs e)
    {
        RegisterRoutes(RouteTable.Routes);
        // Logging.config's %property{LogPath}: the server's log folder, where the access logs read WebAdminLogs-yyMMdd.log;
        // while the server settings can't be read (their pages say so), the Log folder beside the site, as installed in <Install>/WebAdmin.
        try
        {
            GlobalContext.Properties["LogPath"] = RallaRen.Longitude.Administration.ServerSettings.Current.LogDirectory;
        }
        catch (Exception)
        {
            GlobalContext.Properties["LogPath"] = HttpRuntime.AppDomainAppPath + "../Log";
        }
        XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(HttpRuntime.AppDomainAppPath + "Logging.config"));
        var logger = LogManager.GetLogger(typeof(Global));
        System.Web.Mvc.ValueProviderFactories.Factories.Add(new RallaRen.Longitude.WebAdmin.Mvc.Infrastructure.JsonValueProviderFactory());

        try
        {
            UnityHelper.RefreshContainers();
        }

        catch (Exception ex)
        {
            logger.Error("Unity container configuration failed", ex);
        }
     }

    void Application_End(object sender, EventArgs e)
    {
      //  Code that runs on application shutdown
        
    }
        
    void Application_Error(object sender, EventArgs e)
    {
        // Code that runs when an unhandled error occurs
        Exception lastError = Server.GetLastError();

        LogManager.GetLogger(typeof(Global)).Error("Unhandled exception: ", lastError);

        //Enhanced error handling for query issues deriving from database unavailability. A unity resolution failure
        // may wrap the underlying SqlException.
        if (lastError is SqlException ||
            lastError is ResolutionFailedException && lastError.InnerException is SqlException)
        {
          Response.Redirect("~/DatabaseError.aspx");
        }
    }    

    void Application_AuthorizeRequest(object sender, EventArgs e)
    {
        var security = Application.GetContainer().Resolve<ISecurityManager>();
        if (security.RequestedPageNeedsAuthorization() && !security.CurrentUserIsLongitudeAdmin())
            Response.Redirect("~/AccessDenied.aspx");
    }

    void Session_Start(object sender, EventArgs e)
    {
        // Code that runs when a new session is started
    }

    void Session_End(object sender, EventArgs e)
    {
        // Code that runs when a session ends. 
        // Note: The Session_End event is raised only when the sessionstate mode
        // is set to InProc in the Web.config file. If session mode is set to StateServer 
        // or SQLServer, the event is not raised.
    }
       
}
