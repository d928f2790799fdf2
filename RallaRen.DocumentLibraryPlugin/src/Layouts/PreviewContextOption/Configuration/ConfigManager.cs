/*
 * Keeps the preview feature's settings in SharePoint property bags and switches the feature on or
 * off for individual webs. Site-collection settings live in the root web's AllProperties under
 * wrapped key names, and the web application's Properties hold an overall on/off flag.
 * InitializeFeatureStatusForWebApplication writes that flag first and then walks every site
 * collection: it fills default URLs from the config file, stores the deployment type and enables
 * webs. SetFeatureActiveStatus reads the flag to decide whether to record each web's own choice,
 * so deactivating at web-application level leaves those records in place for the next activation.
 * Changes to a web's feature status are serialized through one static lock.
 */
using System;
using System.Collections;
using System.IO;
using log4net;
using RallaRen.DocumentLibraryPlugin.Logging;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration
{
    /// <summary>
    /// Property-bag key names and the feature id. The captions pass through
    /// GetSiteStoredPropertyName before use, so the stored key is never the bare caption.
    /// </summary>
    internal static class ContextOptionFeatureParameters
    {
        /// <summary>
        /// Id of the feature that is added to or removed from webs; the same id locates the feature
        /// definition whose folder holds the config file.
        /// </summary>
        public static readonly Guid FeatureId = new Guid("245747d7-6cc4-40e6-8e33-f1b428f1fb94");

        /// <summary>
        /// Older unprefixed key name; GetStoredDeploymentType reads it only when the prefixed
        /// DeploymentTypeCaption key yields null.
        /// </summary>
        public const string DeploymentTypeCaptionBackwardCompatability = "DeploymentType";
        public const string WebServiceUrlCaptionBackwardCompatability = "WebServiceUrl";
        public const string LongitudeFilesUrlCaptionBackwardCompatability = "LongitudeFilesUrl";
        
        public const string DeploymentTypeCaption = "RallaRen.DocumentLibraryPlugin.DeploymentType";

        /// <summary>
        /// Per-web record of the last status set while the web-application flag was true, stored as
        /// "true" or "false" on that web itself, not on the root web.
        /// </summary>
        public const string WebSitesFeatureStatusCaption = "RallaRen.DocumentLibraryPlugin.WebSitesFeatureStatus";
        /// <summary>
        /// Stored in the SPWebApplication's Properties as the text of a bool by
        /// InitializeFeatureStatusForWebApplication.
        /// </summary>
        public const string WebAppFeatureStatusCaption = "RallaRen.DocumentLibraryPlugin.WebAppFeatureStatus";

        public const string WebServiceUrlCaption = "RallaRen.DocumentLibraryPlugin.WebServiceUrl";
        public const string LongitudeFilesUrlCaption = "RallaRen.DocumentLibraryPlugin.LongitudeFilesUrl";
        public const string DocumentLibraryPluginSettingsUrlCaption = "RallaRen.DocumentLibraryPlugin.DocumentLibraryPluginSettingsUrl";
        public const string HTMLPreviewServiceUrlCaption = "RallaRen.DocumentLibraryPlugin.HTMLPreviewServiceUrl";
        public const string HTMLPathPrefixCaption = "RallaRen.DocumentLibraryPlugin.HTMLPathPrefix";
        public const string Viewer = "RallaRen.DocumentLibraryPlugin.Viewer"; 
    }

    /// <summary>
    /// Names of appSettings keys in the feature's config file, plus the location of that file.
    /// </summary>
    internal static class DefinedConfigParametersConstants
    {
        /// <summary>
        /// Relative to the feature definition's root directory; ConfigFilePath appends it with
        /// Path.Combine.
        /// </summary>
        private const string RelativeConfigFilePath = @"..\..\..\CONFIG\PreviewContextOption\PreviewContextOption.config";
        public const string SettingsUrlValue = "/_layouts/settings.aspx";
        public const string DefaultWebServiceUrlKey = "DefaultWebServiceUrl";
        public const string DefaultLongitudeFilesUrlKey = "DefaultLongitudeFilesUrl";
        public const string DefaultDeploymentTypeKey = "DefaultDeploymentType";
        public const string DefaultDocumentLibraryPlugInSettingUrlKey = "DocumentLibraryPlugInSettingUrl";
        public const string DefaultHTMLPreviewServiceUrlKey = "DefaultHTMLPreviewServiceUrl";
        public const string DefaultHTMLPathPrefixKey = "DefaultHTMLPathPrefix";
        public const string DefaultViewer = "DefaultViewer";

        /// <summary>
        /// Computed again on every read, under elevated privileges, from the root directory of the
        /// farm's feature definition for FeatureId.
        /// </summary>
        public static string ConfigFilePath    
        {
            get
            {
                string resultPath = null;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        string featureRootPath =
                            SPFarm.Local.FeatureDefinitions[ContextOptionFeatureParameters.FeatureId].RootDirectory;
                        resultPath = Path.Combine(featureRootPath, RelativeConfigFilePath);
                    });
                
                return resultPath;
            }
        }

    }

    public class ConfigManager : IPreviewConfigManager 
    {
        //Either _Site_ or _ishidden might be added to the properties by SharePoint to denote a hidden property (http://technet.microsoft.com/en-us/library/ee513149.aspx)
        private string GetSiteStoredPropertyName(string propertyName)
        {
            // For example, "RallaRen.DocumentLibraryPlugin.DeploymentType" becomes
            // "PnP.Config.Key.RallaRen.DocumentLibraryPlugin.DeploymentType._Site_". The fallback
            // names are wrapped the same way.
            return String.Format("PnP.Config.Key.{0}._Site_", propertyName);
        }
        
        /// <summary>
        /// Site-collection settings are kept on the root web, so the SPSite overloads pass
        /// site.RootWeb to the SPWeb overloads.
        /// </summary>
        private string GetSiteProperty(SPSite site, string propertyName)
        {
            return GetSiteProperty(site.RootWeb, propertyName) ;
        }

        private string GetSiteProperty(SPWeb web, string propertyName)
        {
            string key = GetSiteStoredPropertyName(propertyName);
            Hashtable hashtable = web.AllProperties;
            // Returns null when the key is absent or when its value is not a string.
            string value = hashtable.ContainsKey(key) ? hashtable[key] as string : null;
            return value;
        }

        private void SetSiteProperty(SPSite site, string propertyName, string propertyValue)
        {
            SetSiteProperty(site.RootWeb, propertyName, propertyValue);
        }

        private void SetSiteProperty(SPWeb web, string propertyName, string propertyValue)
        {
            string key = GetSiteStoredPropertyName(propertyName);
            bool unsafeUpdateWasChangedHere = false;
            if (!web.AllowUnsafeUpdates)
            {
                web.AllowUnsafeUpdates = true;
            }
            if (!web.AllowUnsafeUpdates)
            {
                web.AllowUnsafeUpdates = true;
                unsafeUpdateWasChangedHere = true;
            }
            // Overwrites any earlier value under the same wrapped key, and Update persists the
            // property bag to the web.
            web.AllProperties[key] = propertyValue;
            web.Update();
            if (unsafeUpdateWasChangedHere)
            {
                web.AllowUnsafeUpdates = false;
            }
            if (unsafeUpdateWasChangedHere)
            {
                web.AllowUnsafeUpdates = false;
            }
            
        }


        // CHANGE ENABLING STATUS FOR ALL SITES SECTION

        public bool? GetWebAppFeatureStatus(SPWebApplication webApp)
        {
            // Returns null when the key was never written or its text does not parse as a bool.
            // Boolean.TryParse ignores case, so the "True" and "False" text written from
            // bool.ToString parses back.
            var featureActiveStatusCaption = GetSiteStoredPropertyName(ContextOptionFeatureParameters.WebAppFeatureStatusCaption);
            var hashtable = webApp.Properties;
            if (hashtable.ContainsKey(featureActiveStatusCaption))
            {
                bool webAppFeatureStatus = true;
                if (Boolean.TryParse((string)hashtable[featureActiveStatusCaption], out webAppFeatureStatus))
                {
                    return webAppFeatureStatus;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first. Sets this web, then recurses into each child web and disposes the child
        /// once its subtree is done. The web passed in is not disposed here; its caller owns it.
        /// </summary>
        private void SetFeatureStatusForWebSiteAndDescendants(SPWeb web, bool isActive)
        {
            SetFeatureActiveStatus(web, isActive);

            foreach (SPWeb child in web.Webs)
            using (child)
            {
                SetFeatureStatusForWebSiteAndDescendants(child, isActive);
            }
        }

        public bool GetFeatureActiveStatus(SPWeb web)
        {
            // A web counts as active exactly when the feature appears in its Features collection
            // of activated features.
            bool result = web.Features[ContextOptionFeatureParameters.FeatureId] != null;
            ILog log = LogUtils.GetLog4NetLogger(GetType()); 
            log.InfoFormat(
               "Get feature status for web. Web site: '{0}'. Result: '{1}'.", 
               web.Url,
               result);
            return result;
        }

        public void SetFeatureActiveStatus(SPWeb web, bool activeStatus)
        {
            // Runs elevated. Any exception raised inside is logged and not rethrown, so the caller
            // continues as if the call had returned normally.
            SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    ILog log = LogUtils.GetLog4NetLogger(GetType()); 
                    try
                    {
                        // The static lock serializes the read-compare-write of a web's status
                        // across all ConfigManager instances in the process.
                        lock (m_LockObject)
                        {
                            bool isActive = GetFeatureActiveStatus(web);
                            var webAppFeatureActive = GetWebAppFeatureStatus(web.Site.WebApplication);
                            // Only a real change does anything: enabling an inactive web or
                            // disabling an active one. A request matching the current state only
                            // writes a log line.
                            if (activeStatus && !isActive)
                            {
                                // The per-web choice is recorded only while the web-application
                                // flag is true. During deactivation the flag has already been
                                // written as false, so disabling webs leaves their "true" records
                                // for reactivation to read.
                                if (webAppFeatureActive!=null )
                                {
                                    if (webAppFeatureActive==true)
                                    {
                                        SetSiteProperty(web, ContextOptionFeatureParameters.WebSitesFeatureStatusCaption, "true");
                                    }
                                }
                                web.Features.Add(ContextOptionFeatureParameters.FeatureId);
                                 log.InfoFormat(
                                    "!!Set feature status for web. Web site: '{0}'. Enable: {1}.", 
                                    web.Url,
                                    activeStatus);
                            }
                            else if (!activeStatus && isActive)
                            {
                                if (webAppFeatureActive != null)
                                {
                                    if (webAppFeatureActive == true)
                                    {
                                        SetSiteProperty(web, ContextOptionFeatureParameters.WebSitesFeatureStatusCaption, "false");
                                    }
                                }
                                // force: true tells SharePoint to remove the feature even if its
                                // deactivation raises errors.
                                web.Features.Remove(
                                    ContextOptionFeatureParameters.FeatureId,
                                    force: true);
                                log.InfoFormat(
                                    "!!Set feature status for web. Web site: '{0}'. Enable: {1}.",
                                    web.Url,
                                    activeStatus);
                            }
                            else
                            {
                                log.InfoFormat(
                                    "Set feature status for web. Web site: '{0}'. Nothing to set.",
                                    web.Url);
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error has occured.", e); 
                    }
                });
        }

        /// <summary>
        /// Applies the same status to every web in the site collection by walking down from the
        /// root web.
        /// </summary>
        public void SetFeatureActiveStatus(SPSite site, bool activeStatus)
        {
            ILog log = LogUtils.GetLog4NetLogger(GetType());
            log.InfoFormat(
                "Set feature status for all web sites in the site collection. Site: '{0}'. Enable: '{1}'", 
                site.Url,
                activeStatus);
            
            SetFeatureStatusForWebSiteAndDescendants(site.RootWeb, activeStatus);
        }

        /// <summary>
        /// Reads the prefixed key first and falls back to the older key only when the first returns
        /// null. Returns null when both are missing or empty, or when the text is not an exact
        /// DeploymentType name. Enum.IsDefined compares names case-sensitively, so "enableall"
        /// yields null.
        /// </summary>
        public DeploymentType? GetStoredDeploymentType( SPSite site)
        {
            DeploymentType? deploymentType = null;
            // Get deploymentType internal name  
            var deploymentTypeName = GetSiteProperty(
                site, 
                ContextOptionFeatureParameters.DeploymentTypeCaption) ?? GetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.DeploymentTypeCaptionBackwardCompatability);
            if (!String.IsNullOrEmpty(deploymentTypeName) && Enum.IsDefined(typeof(DeploymentType), deploymentTypeName))
            {
                deploymentType = (DeploymentType)Enum.Parse(typeof(DeploymentType), deploymentTypeName);
            }
            return deploymentType;
        }

        /// <summary>
        /// Stores the enum name. For EnableAll or DisableAll it also forces that status on each web
        /// in the site collection and its descendants. Other types change only the stored value and
        /// leave webs as they are.
        /// </summary>
        public void SetStoredDeploymentType(SPSite site, DeploymentType deploymentType)
        {
            ILog log = LogUtils.GetLog4NetLogger(GetType());

            SetSiteProperty(
                site, 
                ContextOptionFeatureParameters.DeploymentTypeCaption, 
                deploymentType.ToString());

            switch (deploymentType)
            {
                case DeploymentType.EnableAll:
                    foreach (SPWeb web in site.AllWebs)
                    using (web)
                    {
                        SetFeatureStatusForWebSiteAndDescendants(web, isActive: true);
                    }
                    break;
                case DeploymentType.DisableAll:
                    foreach (SPWeb web in site.AllWebs)
                    using (web)
                    {
                        SetFeatureStatusForWebSiteAndDescendants(web, isActive: false);
                    }
                    break;
            }
            log.InfoFormat(
                "Set deployment type. Site collection: '{0}'. Deployment Type: '{1}'.", 
                site.Url,
                deploymentType);
        }

        private static object m_LockObject = new object();

        /// <summary>
        /// Writes the web-application flag first and then visits each site collection, disposing
        /// each one after use. The flag must be stored before the loop, because
        /// SetFeatureActiveStatus reads it to decide whether to update each web's recorded status.
        /// </summary>
        public void InitializeFeatureStatusForWebApplication(SPWebApplication webApplication, bool isActive)
        {
            ILog logger = LogUtils.GetLog4NetLogger(GetType());

            logger.InfoFormat("Initialize feature. Web Application: '{0}'. Is Active:'{1}'", webApplication, isActive );
            
            string webAppPropName = GetSiteStoredPropertyName(ContextOptionFeatureParameters.WebAppFeatureStatusCaption);
            webApplication.Properties[webAppPropName] = isActive.ToString();
            webApplication.Update();
            
            foreach (SPSite siteCol in webApplication.Sites)
            using (siteCol)
            {
                logger.InfoFormat("Site collection: '{0}'", siteCol.Url);
                // Local copy of the loop variable, captured by the elevated delegate.
                SPSite siteCol1 = siteCol;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Failures are logged for each site collection separately, and the loop goes
                    // on to the next one.
                    try
                    {
                        // On activation, refreshes the URLs and keeps any stored deployment type,
                        // or takes the config default if none is stored. It then stores the type
                        // again, which applies EnableAll or DisableAll to the webs, and enables
                        // the webs that EnableAll covers or whose record is "true".
                        if (isActive)
                        {
                            this.SetDefaultUrls(siteCol1);
                            var deploymentType = this.GetStoredDeploymentType(siteCol1);
                            DeploymentType siteColDeploymentType = deploymentType.HasValue 
                                ? deploymentType.Value
                                : DefinedConfigParameters.DefaultDeploymentType;
                            logger.InfoFormat("!!!! SiteColDeploymentType: {0}", siteColDeploymentType);
                            this.SetStoredDeploymentType(siteCol1, siteColDeploymentType);

                            foreach (SPWeb web in siteCol1.AllWebs)
                            using (web)
                            {
                                logger.InfoFormat(
                                    "!!!! Check  feature status on web site : {0} - FeatureStatus: {1}",
                                    web.Url,
                                    GetSiteProperty(
                                        web,
                                        ContextOptionFeatureParameters.WebSitesFeatureStatusCaption));
                                // Webs that match neither condition keep their current state and
                                // are never disabled here. Example: under PerSite, a web whose
                                // record is "true" is enabled, while a web with no record stays as
                                // it was.
                                if(siteColDeploymentType == 
                                    DeploymentType.EnableAll || GetSiteProperty(
                                        web,
                                        ContextOptionFeatureParameters.
                                            WebSitesFeatureStatusCaption) == "true")
                                {
                                    SetFeatureActiveStatus( web, true);    
                                }
                            }
                        }
                        else
                        {
                            // On deactivation, disables every web in the site collection. Per-web
                            // records survive because the flag was already written as false.
                            SetFeatureActiveStatus(siteCol1, activeStatus: false);
                        }

                    }
                    catch (Exception e)
                    {
                        logger.Error("Error has occured.", e);     
                    }
                   
                });
                
            }
        }

        /// <summary>
        /// Overwrites six root-web settings on each call, with values read afresh from the config
        /// file. The five URL values go through ResolveUrlForSiteCollection, so a site-relative
        /// prefix becomes this site collection's path. The viewer value is stored exactly as read.
        /// </summary>
        public void SetDefaultUrls(SPSite site)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                ILog log = LogUtils.GetLog4NetLogger(GetType());

                string webServiceUrl = DefinedConfigParameters.ResolveUrlForSiteCollection(site, DefinedConfigParameters.DefaultWebServiceUrl);
                this.SetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.WebServiceUrlCaption,
                    webServiceUrl); 
                log.InfoFormat("Web Service Url: '{0}'", webServiceUrl);

                string htmlPreviewServiceUrl = DefinedConfigParameters.ResolveUrlForSiteCollection(site, DefinedConfigParameters.DefaultHTMLPreviewServiceUrl);
                this.SetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.HTMLPreviewServiceUrlCaption,
                    htmlPreviewServiceUrl);
                log.InfoFormat("HTML Preview Service Url: '{0}'", htmlPreviewServiceUrl);

                string htmlPathPrefix = DefinedConfigParameters.ResolveUrlForSiteCollection(site, DefinedConfigParameters.DefaultHTMLPathPrefix);
                this.SetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.HTMLPathPrefixCaption,
                    htmlPathPrefix);
                log.InfoFormat("HTML Path Prefix: '{0}'", htmlPathPrefix);


                string longFilesUrl = DefinedConfigParameters.ResolveUrlForSiteCollection(site, DefinedConfigParameters.DefaultLongitudeFilesUrl);
                this.SetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.LongitudeFilesUrlCaption,
                    longFilesUrl);
                log.InfoFormat("Longitude files url: '{0}'", longFilesUrl);

                string docLibraryPlugInUrl = DefinedConfigParameters.ResolveUrlForSiteCollection(site, DefinedConfigParameters.DefaultDocumentLibraryPluginSettingsUrl);
                this.SetSiteProperty(
                    site,
                    ContextOptionFeatureParameters.DocumentLibraryPluginSettingsUrlCaption,
                    docLibraryPlugInUrl);
                log.InfoFormat("Document Library settings web service url: '{0}'", docLibraryPlugInUrl);

                string defaultViewer = DefinedConfigParameters.DefaultViewer;
                this.SetSiteProperty(site, ContextOptionFeatureParameters.Viewer, defaultViewer);
                log.InfoFormat("Document Library viewer settings: {0}", defaultViewer);

            });
            
        }
    }
}
