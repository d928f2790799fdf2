/*
 * Declares the deployment modes a site collection can store and the contract that the settings
 * pages use to read and write the preview feature status of a web, a site collection and a web
 * application, along with the stored deployment type and default URLs.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration
{
    /// <summary>
    /// The site collection page stores and reads these values by name, using ToString and
    /// Enum.Parse, so renaming a member changes what it matches.
    /// </summary>
    public enum DeploymentType
    {
        EnableAll = 0,
        PerSite,
        DisableAll,
        PerSiteDefaultDisabled,
    }

    public interface IPreviewConfigManager
    {
        bool GetFeatureActiveStatus(SPWeb web);
        bool? GetWebAppFeatureStatus(SPWebApplication webApp);

        void SetFeatureActiveStatus(SPWeb web, bool activeStatus);
 
        void SetFeatureActiveStatus(SPSite site, bool activeStatus);

        DeploymentType? GetStoredDeploymentType(SPSite site);
        void SetStoredDeploymentType(SPSite site, DeploymentType deploymentType);
        

        void InitializeFeatureStatusForWebApplication(SPWebApplication webApplication, bool isActive);

        void SetDefaultUrls(SPSite site);
    }
}
