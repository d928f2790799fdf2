/*
 * Sets up log4net from the application's web.config at startup, then loads the Unity configuration
 * section into the application's container.
 */
using log4net.Config;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using System;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using System.IO;
using Unity.Integration.Web;

namespace RallaRen.Longitude.ZaltatecRank
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            // Logging is configured first so that the catch below can log a container failure.
            XmlConfigurator.Configure(new FileInfo(@"" + System.Web.HttpRuntime.AppDomainAppPath + "web.config"));
            // configure dependency injection
            try
            {
                var container = Application.GetContainer();
                // configure dependency injection
                var section = (UnityConfigurationSection)ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
                section.Configure(container);
            }
            catch (Exception exception)
            {
                // A failure is logged and startup continues, leaving the container without those
                // registrations.
                log4net.LogManager.GetLogger(typeof(Global)).Error("Unity container configuration failed", exception);
            }
        }
    }
}
