using System;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration;
using RallaRen.DocumentLibraryPlugin.Logging;

namespace RallaRen.DocumentLibraryPlugin.Features.PreviewContextOptionNewWebConfiguration
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("21306dcd-88da-41ed-b3a4-84ec6f025dee")]
    public class PreviewContextOptionNewWebConfigurationEventReceiver : SPFeatureReceiver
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
                // This runs elevated because the settings are written to the site collection root
                // web, which the activating user may not be able to change.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    IPreviewConfigManager configManager = new ConfigManager();

                    // The parent here is the web that has just been created. The stored settings
                    // belong to its site collection.
                    var parentWeb = (SPWeb)properties.Feature.Parent;
                    using (SPSite siteCol = new SPSite(parentWeb.Site.ID))
                    using (SPWeb newWeb = siteCol.OpenWeb(parentWeb.ID))
                    {
                    

                    // A missing deployment type, or a name that is not a valid enum name, reads as
                    // null.
                    DeploymentType? storedDeploymentType = configManager.GetStoredDeploymentType(siteCol);
                    if (storedDeploymentType == null)
                    {
                        // This is stored before the switch runs. Storing EnableAll or DisableAll
                        // also applies that state to every web in the site collection.
                        configManager.SetStoredDeploymentType(siteCol, DefinedConfigParameters.DefaultDeploymentType);
                        storedDeploymentType = DefinedConfigParameters.DefaultDeploymentType;
                    }
                    // Never null at this point, because the branch above fills it in.
                    switch (storedDeploymentType.GetValueOrDefault())
                    {
                        // The per-site modes give the new web its default state. The EnableAll and
                        // DisableAll cases change only the new web.
                        case DeploymentType.PerSite:
                            //2013 Default Active
                            configManager.SetFeatureActiveStatus(newWeb, true);
                            break;
                        case DeploymentType.PerSiteDefaultDisabled:
                            configManager.SetFeatureActiveStatus(newWeb, false);
                            break;
                        case DeploymentType.EnableAll:
                            configManager.SetFeatureActiveStatus(newWeb, true);
                            break;
                        case DeploymentType.DisableAll:
                            configManager.SetFeatureActiveStatus(newWeb,false);
                            break;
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
    }
}
