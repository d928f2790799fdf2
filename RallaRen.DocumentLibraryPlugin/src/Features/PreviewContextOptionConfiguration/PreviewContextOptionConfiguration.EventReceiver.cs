using System;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration;
using RallaRen.DocumentLibraryPlugin.Logging;

namespace RallaRen.DocumentLibraryPlugin.Features.PreviewContextOptionConfiguration
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("fea9af75-efe6-4dc9-b919-1dc3c3d786fa")]
    public class PreviewContextOptionConfigurationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The logger is created outside the try block so that the catch block can still log a
            // failure.
            ILog logger = LogUtils.GetLog4NetLogger(GetType());
            try
            {
                // This runs elevated so that property writes and feature changes on every site
                // collection use the application pool account, not the activating user.
                SPSecurity.RunWithElevatedPrivileges(
                    delegate()
                    {
                        logger.Info("Feature is activating.");
                        
                        // This feature is scoped to the web application. The cast throws if the
                        // parent is anything else.
                        var webApp = (SPWebApplication)properties.Feature.Parent;

                        ConfigManager configManager = new ConfigManager();
                        // Passing true records the web application flag first. It then fills in
                        // URLs, applies deployment types and reactivates webs in every site
                        // collection.
                        configManager.InitializeFeatureStatusForWebApplication(webApp, true);

                        logger.Info("Feature is activated.");
                    });
            }
            catch (Exception e)
            {
                LogError(logger, e);
                // The exception is rethrown so that SharePoint reports the activation as failed
                // instead of reporting success after partial work.
                throw;
            }
        }

        /// <summary>
        /// Occurs when a Feature is deactivated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ILog logger = LogUtils.GetLog4NetLogger(GetType());
            try
            {
                var webApp = (SPWebApplication)properties.Feature.Parent;
                // Deactivation stores the flag as false and removes the feature from every web in
                // this web application.
                FeatureIsDeactivating(logger, webApp);
            }
            catch (Exception e)
            {
                LogError(logger, e);
                throw;
            }
        }

        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            ILog logger = LogUtils.GetLog4NetLogger(GetType());
            try
            {
                logger.Info("Feature is unistalling.");

                // Uninstall walks every web application in the farm, including ones where the
                // feature was never activated. Each one ends up with the flag set to false.
                SPServiceCollection services = SPFarm.Local.Services;
                foreach (SPWebService webService in services.Where(s=>s is SPWebService ).Cast<SPWebService>().ToArray())
                {
                    foreach (SPWebApplication webApp in webService.WebApplications)
                    {
                        FeatureIsDeactivating(logger, webApp);    
                    }
                }
                

                logger.Info("Feature is unistalled.");
            }
            catch (Exception e)
            {
                LogError(logger, e);
                throw;
            }
        }

        /// <summary>
        /// Shared by deactivation and uninstall, so both leave the same stored state behind.
        /// </summary>
        private static void FeatureIsDeactivating(ILog logger, SPWebApplication webApplication)
        {
            logger.Info("Feature is deactivating.");
            
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                    {
                        IPreviewConfigManager configManager = new ConfigManager();
                        configManager.InitializeFeatureStatusForWebApplication(webApplication, false);
                        
                    });

            logger.Info("Feature is deactivated.");
        }

        private static void LogError(ILog logger, Exception exception)
        {
            logger.Error("Error has occured.",exception);
        }
    }
}
