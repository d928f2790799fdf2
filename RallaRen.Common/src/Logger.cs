/*
 * Static facade over one log4net logger named "ConversionEngine". Each method passes its text
 * straight to the matching level.
 */
using System;
using System.IO;

using RallaRen.DocumentConversion;

using log4net;
using log4net.Config;


namespace RallaRen
{
    public static class Logger
    {
        /// <summary>
        /// Runs once before the first use of the class. It configures log4net from the settings
        /// file only when settings exist and that file is on disk.
        /// </summary>
        static Logger()
        {
            log = LogManager.GetLogger("ConversionEngine");
            if (Settings.Default != null && File.Exists(Settings.Default.LoggerConfigurationFile))
            {
                // ConfigureAndWatch reloads the configuration when the file changes, without a
                // restart.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(Settings.Default.LoggerConfigurationFile));
            }
        }

        public static void Info(string message)
        {
            log.Info(message);
        }

        public static void Debug(string message)
        {
            log.Debug(message);
        }

        public static void Warn(string message)
        {
            log.Warn(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
        }

        public static void Error(Exception e)
        {
            // ToString logs the stack trace and inner exceptions, not just the message.
            log.Error(e.ToString());
        }

        public static void Fatal(string message)
        {
            log.Fatal(message);
        }

        /// <summary>
        /// Lets callers skip building costly debug text when debug is off.
        /// </summary>
        public static bool IsDebugEnabled => log.IsDebugEnabled;

        private static readonly ILog log;
    }
}
