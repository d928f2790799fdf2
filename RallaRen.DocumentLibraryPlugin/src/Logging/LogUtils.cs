/*
 * Supplies log4net loggers from one repository named after this assembly's full name, which the
 * static constructor creates once. Every GetLog4NetLogger call first configures that repository,
 * under elevated privileges, from a log4net.config file located relative to the root folder of the
 * first preview-related feature definition found in the farm. If none of the three features is
 * installed, the repository is left as it is and a logger is still returned.
 */
using System;
using System.IO;
using System.Reflection;
using RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration;
using log4net;
using log4net.Config;
using log4net.Repository;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace RallaRen.DocumentLibraryPlugin.Logging
{
    internal static class LogUtils
    {
        private static readonly Guid ContextOptionConfigurationFeatureId = new Guid("ec4694d9-c909-4cf7-a6f5-66347ace0541");
        private static readonly Guid BaseSiteFeatureId = new Guid("b21b090c-c796-4b0f-ac0f-7ef1659c20ae");

        private const string LogRelativePath = @"..\..\..\CONFIG\PreviewContextOption\log4net.config";

        static LogUtils()
        {
            LogManager.CreateRepository(GetLogRepositoryName(typeof(LogUtils)));
        }

        public static ILog GetLog4NetLogger(Type type)
        {
            var log4NetRepository = LogManager.GetRepository(GetLogRepositoryName(typeof(LogUtils)));

            // Runs the farm lookup and the file read as the application pool account rather than
            // the calling user.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // Lookup order is ContextOptionFeatureParameters.FeatureId, then the configuration
                // feature, then the base site feature. The first non-null definition wins.
                var contextOptionFeatureDefinition = SPFarm.Local.FeatureDefinitions[ContextOptionFeatureParameters.FeatureId];
                if (null == contextOptionFeatureDefinition)
                {
                    contextOptionFeatureDefinition = SPFarm.Local.FeatureDefinitions[ContextOptionConfigurationFeatureId];
                }

                var featureDefinition = contextOptionFeatureDefinition ?? SPFarm.Local.FeatureDefinitions[BaseSiteFeatureId];

                if (null != featureDefinition)
                {
                    var featureDirectoryPath = featureDefinition.RootDirectory;
                    // The relative path climbs three folders up from the feature's root directory
                    // and then into CONFIG\PreviewContextOption.
                    var logPath = Path.Combine(featureDirectoryPath, LogRelativePath);
                    var log4NetConfigFile = new FileInfo(logPath);

                    // The configuration is reloaded on every call, not just the first.
                    XmlConfigurator.Configure(log4NetRepository, log4NetConfigFile);
                }
            });

            var log4Net = LogManager.GetLogger(log4NetRepository.Name, type);

            return log4Net;
        }

        private static string GetLogRepositoryName(Type type)
        {
            // The full name includes version and public key token, so two builds of the assembly
            // get separate repositories.
            var log4NetName = type.Assembly.FullName;

            return log4NetName;
        }
    }
}
