using System;
using System.IO;
using log4net.Config;

namespace RallaRen.Logging
{
    /// <summary>
    /// Configures Log4Net and hands out loggers and data reporters.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Configures Log4Net from the file unless it is configured already.
        /// </summary>
        public static void EnsureConfiguration(string configFile)
        {
            if (!log4net.LogManager.GetRepository().Configured)
            {
                XmlConfigurator.Configure(new FileInfo(configFile));
            }
        }

        /// <summary>
        /// Configures Log4Net from the file again; the config reads the folder as %property{LogPath}.
        /// </summary>
        public static void Reconfigure(string configFile, string logFolder)
        {
            log4net.GlobalContext.Properties["LogPath"] = logFolder;
            XmlConfigurator.Configure(new FileInfo(configFile));
        }

        public static ILogger GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        public static ILogger GetLogger(string name)
        {
            return new Logger(log4net.LogManager.GetLogger(name));
        }

        public static IDataReporter GetDataReporter(string loggerName, string reportName, params string[] columnHeaders)
        {
            return new DataReporter(log4net.LogManager.GetLogger(loggerName), reportName, columnHeaders);
        }
    }
}
