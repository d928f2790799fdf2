using System;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.SharePoint;
using RallaRen.DocumentLibraryPlugin.Logging;
using DefinedConfigParameters = RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration.DefinedConfigParameters;
using ConfigManager = RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration.ConfigManager;
using IPreviewConfigManager = RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration.IPreviewConfigManager;

namespace RallaRen.DocumentLibraryPlugin.Features.PreviewContextOption
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("8a06f1d5-58af-4bfe-b7f5-254bcc379e62")]
    public class PreviewContextOptionEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ILog logger = LogUtils.GetLog4NetLogger(GetType());
            try
            {
              // This runs elevated because the property bag of the root web is written.
              SPSecurity.RunWithElevatedPrivileges(delegate()
              {
                  IPreviewConfigManager configManager = new ConfigManager();
                  
                      var web = (SPWeb) properties.Feature.Parent;
                      logger.InfoFormat(
                          "Preview context option feature is activated for web site. Web site:'{0}'.",
                          web.Url);

                      // Opened again inside the elevated block, so that its writes run with the
                      // elevated rights rather than the activating user's.
                      using (SPSite siteCol = new SPSite(web.Site.ID))
                      {

                      // Runs on every activation and overwrites the stored URLs with the current
                      // values from the config file.
                      configManager.SetDefaultUrls(siteCol);
                      
                      // An existing valid deployment type is kept, so reactivating the feature
                      // does not reset a choice that was already made.
                      if (configManager.GetStoredDeploymentType(siteCol) == null)
                      {
                          configManager.SetStoredDeploymentType(
                              siteCol, 
                              DefinedConfigParameters.DefaultDeploymentType);
                      }
                      }
                  });
            }
            catch (Exception e)
            {
                logger.Error("Error has occured.", e);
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
                // Deactivation only logs. The stored properties stay on the site collection.
                var web = (SPWeb)properties.Feature.Parent;
                logger.InfoFormat("Preview context option feature is deactivated for web site. Web site:'{0}'.", web.Url);
            }
            catch (Exception e)
            {
                logger.Error("Error has occured.", e);
                throw;
            }
        }
    }
}
