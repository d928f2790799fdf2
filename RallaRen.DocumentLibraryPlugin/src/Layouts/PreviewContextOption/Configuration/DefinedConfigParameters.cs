/*
 * Reads the preview feature's defaults from the config file in the feature's folder and turns
 * site-relative URLs into site-collection paths. Each property opens the file again on every read
 * through GetConfiguration, under elevated privileges, so the next call sees any edit to the file
 * and nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration
{
    internal static class DefinedConfigParameters
    {
        /// <summary>
        /// Maps the file as an exe configuration, so its appSettings and custom sections are read
        /// the same way as an application's own config file.
        /// </summary>
        private static System.Configuration.Configuration GetConfiguration()
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap {ExeConfigFilename = DefinedConfigParametersConstants.ConfigFilePath};
            System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            return configuration;
        }

        /// <summary>
        /// The key must exist in appSettings. For an absent key Settings[key] is null, so reading
        /// Value then throws.
        /// </summary>
        private static string GetConfigurationValue(string key)
        {
            string result = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                System.Configuration.Configuration configuration = GetConfiguration();
                result = configuration.AppSettings.Settings[key].Value;
            });
            return result;
        }

        public static string DefaultViewer
        {
            get 
            {
                var value = GetConfigurationValue(DefinedConfigParametersConstants.DefaultViewer);
                return value;
            }
        }

        /// <summary>
        /// A fixed constant; it is not read from the config file.
        /// </summary>
        public static string SettingsUrl
        {
            get 
            {
                return DefinedConfigParametersConstants.SettingsUrlValue;
            }
        }

        public static string DefaultWebServiceUrl
        {
            get
            {
                var value = GetConfigurationValue(DefinedConfigParametersConstants.DefaultWebServiceUrlKey);
                return value;
            }
        }

        public static string DefaultHTMLPreviewServiceUrl
        {
            get
            {
                var value = GetConfigurationValue(DefinedConfigParametersConstants.DefaultHTMLPreviewServiceUrlKey);
                return value;
            }
        }

        public static string DefaultLongitudeFilesUrl
        {
            get
            {
                var value = GetConfigurationValue(DefinedConfigParametersConstants.DefaultLongitudeFilesUrlKey);
                return value;
            }
        }

        public static string DefaultHTMLPathPrefix
        {
            get
            {
                var value = GetConfigurationValue(DefinedConfigParametersConstants.DefaultHTMLPathPrefixKey);
                return value;
            }
        }

        public static string UrlCombine(string url1, string url2)
        {
            if (url1.Last() == '/')
            {
                url1 = url1.Remove(url1.Length - 1, 1);
            }
            if (url2.First() == '/')
            {
                url2 = url2.Remove(0, 1);
            }
            string result = string.Format("{0}/{1}", url1, url2);
            return result;
        }

        /// <summary>
        /// Only URLs that start with SPUtility.SiteRelativeUrlPrefix change. The prefix is replaced
        /// by the site collection's server-relative URL ending in one '/'. Example: prefix plus
        /// "_vti_bin/a.svc" under "/sites/hr" gives "/sites/hr/_vti_bin/a.svc", and at the root "/"
        /// it gives "/_vti_bin/a.svc". Replace swaps every occurrence, not only the leading one.
        /// </summary>
        public static string ResolveUrlForSiteCollection(SPSite siteCol, string url)
        {
            string result = url;
            if (url != string.Empty && url.StartsWith(SPUtility.SiteRelativeUrlPrefix))
            {
                string relativeSCUrl;
                if (siteCol.ServerRelativeUrl.EndsWith("/") )
                {
                    relativeSCUrl = siteCol.ServerRelativeUrl;
                }
                else
                {
                    relativeSCUrl = siteCol.ServerRelativeUrl + "/";
                }
                result = url.Replace(
                    SPUtility.SiteRelativeUrlPrefix,
                    relativeSCUrl);
            }
            return result;
        }
       


        /// <summary>
        /// Enum.Parse here is case-sensitive and throws when the configured name is not a
        /// DeploymentType member.
        /// </summary>
        public static DeploymentType DefaultDeploymentType
        {
            get 
            {
                string name = GetConfigurationValue(DefinedConfigParametersConstants.DefaultDeploymentTypeKey);
                var value = (DeploymentType)Enum.Parse(typeof(DeploymentType), name);
                return value;
            }
        }

        /// <summary>
        /// Reads the "Validators" section, which must be present and of type
        /// ReqValidatorConfigSection. Otherwise the as-cast yields null and reading
        /// RequirementsValidators from it fails.
        /// </summary>
        public static IEnumerable<IRequirementValidator> RequirementsValidators
        {
            get
            {
                IEnumerable<IRequirementValidator> validators = null;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    System.Configuration.Configuration configuration = GetConfiguration();
                    var section  = configuration.GetSection("Validators") as ReqValidatorConfigSection;
                    validators = section.RequirementsValidators;
                });
                return validators;
            }
        }

        public static string DefaultDocumentLibraryPluginSettingsUrl
        {
            get { return GetConfigurationValue(DefinedConfigParametersConstants.DefaultDocumentLibraryPlugInSettingUrlKey); }
        }
    }
}
