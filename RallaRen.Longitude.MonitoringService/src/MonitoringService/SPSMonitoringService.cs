/*
 * Runs as a Windows service that, once started, keeps trying to build a FileMonitor from the farm
 * configuration and local settings until one attempt succeeds. OnStart only verifies the farm
 * connection and starts a timer that calls InitService at once and then every
 * ConnectionCheckingInterval minutes. A successful Init disposes the timer; a failed one writes an
 * event log error and waits for the next tick. OnStop stops the monitor if one was created, and
 * event log writes are serialized by one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.MonitoringService.Business;
using RallaRen.Longitude.MonitoringService.Business.FileShareImpl;
using RallaRen.Longitude.MonitoringService.Properties;
using log4net;
using log4net.Config;

namespace RallaRen.Longitude.MonitoringService
{
    /// <summary>
    ///     Monitors the SPS Cache directory for new files. As soon as new files are detected the service moves them
    ///     to the Longitude import directory.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SPSMonitoringService : System.ServiceProcess.ServiceBase
    {
        #region Members

        private static readonly ILog m_Logger = LogManager.GetLogger(typeof (SPSMonitoringService));
        /// <summary>
        /// Compared case-insensitively with Settings.Default.Mode to turn on the second incoming
        /// folder and its extension exclusions.
        /// </summary>
        private const string SideBySideSetting = "SideBySide";

        private object m_SPSServiceSyncRoot = new object();

        private FileMonitor m_Monitor;
        /// <summary>
        /// Poll interval while waiting for a debugger in Debug mode.
        /// </summary>
        private static readonly TimeSpan m_DebuggerAttachTimeOut = new TimeSpan(0, 0, 1);

        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Retry timer for initialization; disposing it after a successful Init stops the retries.
        /// </summary>
        private Timer m_ConnectionCheckingTimer;

        #endregion

        #region Constructor, Props

        public SPSMonitoringService()
        {
            InitializeComponent();
        }


        #endregion

        #region Execution Entry

        /// <summary>
        ///     The main entry point for the process
        /// </summary>
        private static void Main()
        {
            // Blocks for the life of the service, with the service control manager's start and
            // stop requests arriving in OnStart and OnStop.
            ServiceBase.Run(new SPSMonitoringService());
        }

        #endregion

        #region Init / Cleanup

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "SharePoint Indexing Monitoring Service v5";
            AutoLog = false;
        }

        /// <summary>
        /// Called on each retry-timer tick until one call completes without throwing; m_Monitor is
        /// assigned only as the last step, so a failed attempt leaves it as it was.
        /// </summary>
        private void Init()
        {
            // Configured first so the messages below, including a failed farm lookup, reach the
            // log4net appenders.
            XmlConfigurator.Configure();

            SearchServiceConfigurationSection config;
            try
            {
                // Kept in its own try so a configuration database failure is logged and rethrown
                // with its own message, apart from errors in the local settings below.
                RallaRen.Longitude.Administration.Farm farm = RallaRen.Longitude.Administration.FarmManager.CurrentFarm;

                // Make sure that the configuration is initialized with some default settings
                farm.EnsureMinimalConfiguration();

                config = farm.Sharepoint;
            }
            catch (Exception ex)
            {
                m_Logger.Fatal("Longitude configuration database is not accessible", ex);
                throw new ApplicationException("Unexpected error while reading the configuration settings from DB", ex);
            }
            try
            {
                var sourceDirectory = RallaRen.Longitude.Administration.ServerSettings.Current.ImportProcess.
                    ImportSourceDirectory;
                var tempDirectory = RallaRen.Longitude.Administration.ServerSettings.Current.ImportProcess.
                    ImportTemporaryDirectory;

                var sideBySideDirectory = string.Empty;
                var excludedExtensions = new List<string>();
                // The extra folder is used only if it already exists and is never created;
                // otherwise a warning is logged and an empty string is passed on.
                if (Settings.Default.Mode.Equals(SideBySideSetting, StringComparison.InvariantCultureIgnoreCase))
                {
                    sideBySideDirectory = Settings.Default.IncomingFolderV3;
                    if (!Directory.Exists(sideBySideDirectory))
                    {
                        m_Logger.WarnFormat("Folder {0} does not exist", sideBySideDirectory);
                        sideBySideDirectory = string.Empty;
                    }
                    // Entries are split on ';', trimmed and prefixed with a dot, e.g. "doc; xls ;"
                    // yields ".doc" and ".xls"; blank entries are skipped.
                    var extensions = Settings.Default.FileTypeToExcludeV3.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var extension in extensions)
                    {
                        if (!string.IsNullOrEmpty(extension.Trim()))
                            excludedExtensions.Add("." + extension.Trim());
                    }
                }
                // Unlike the side-by-side folder, the import source and temporary directories are
                // created when missing.
                CreateDirectoryIfNeeded(sourceDirectory);
                CreateDirectoryIfNeeded(tempDirectory);

                // A negative limit becomes 0; below, the wait falls back to 10 seconds and the
                // percentage to 95 when their settings are 0 or less.
                var limitMb = Settings.Default.IncomingFolderSizeMb >= 0 ? Settings.Default.IncomingFolderSizeMb : 0;

                var spaceUnAvailableWaitSecs = Settings.Default.SpaceUnAvailableWaitSecs > 0
                    ? Settings.Default.SpaceUnAvailableWaitSecs
                    : 10;

                var percentFreeSpaceCheck = Settings.Default.PercentFreeSpaceCheck > 0
                    ? Settings.Default.PercentFreeSpaceCheck
                    : 95;

                m_Logger.InfoFormat(
                    "Check disk will occur when memory usage on incoming and temp folder is above {0}% and threads will wait for {1} secs before retrying when limit is reached ",
                    percentFreeSpaceCheck, spaceUnAvailableWaitSecs);

                m_Monitor = new FileMonitor(
                    config.SharedFolder.ToArray()
                    , sourceDirectory
                    , sideBySideDirectory
                    , excludedExtensions.ToArray()
                    , Settings.Default.SessionLifetime
                    , Settings.Default.MaxSessionDocAmount
                    , (int) Settings.Default.MinFreeSpace
                    , Settings.Default.FileCheckTimeout
                    , Settings.Default.AccessCheckTimeout
                    , new RemoteFileSystem()
                    , LoadMaxWorkerThreadsSetting()
                    , Settings.Default.MaxQueueSize
                    , limitMb
                    , tempDirectory
                    , spaceUnAvailableWaitSecs
                    , percentFreeSpaceCheck);
            }
            catch (Exception ex)
            {
                m_Logger.Fatal("Initialization exception", ex);
                throw new ApplicationException("Unexpected error while reading the configuration settings.", ex);
            }
        }

        private static void CreateDirectoryIfNeeded(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                m_Logger.Info($"Folder {folder} created");
            }
        }

        /// <summary>
        /// Clamps NumberOfWorkerThreads: a negative value becomes 1, 0 passes through, and a value
        /// above the thread pool's maximum worker count, e.g. 5000 against 1000, becomes that
        /// maximum.
        /// </summary>
        private static int LoadMaxWorkerThreadsSetting()
        {
            try
            {
                int completionPortThreads;
                int maxworkerThreads;
                ThreadPool.GetMaxThreads(out maxworkerThreads, out completionPortThreads);

                var value = Settings.Default.NumberOfWorkerThreads;
                if (value < 0) // Default number of thread
                {
                    m_Logger.Warn("MaxWorkerThreads cannot be less than 1.\nMaxWorkerThread will be set to the default value of 1");
                    value = 1;
                }

                if (maxworkerThreads < value) // Default number of thread
                {
                    m_Logger.Warn("MaxWorkerThreads cannot be more than " + (maxworkerThreads) +
                                  ".\nMaxWorkerThreads will be set to the default value of " + (maxworkerThreads));
                    value = maxworkerThreads;
                }
                return value;
            }
            catch (FormatException ex)
            {
                // These handlers turn setting-read failures into ApplicationException, which
                // Init's catch logs as an initialization error.
                throw new ApplicationException("The MaxWorkerThread configuration setting must be a positive integer", ex);
            }
            catch (OverflowException ex)
            {
                throw new ApplicationException("The MaxWorkerThread configuration setting must be a positive integer", ex);
            }
            catch (ArgumentNullException ex)
            {
                throw new ApplicationException("MaxWorkerThreads configuration setting not found", ex);
            }
        }

        #endregion

        #region Execution

        /// <summary>
        ///     Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Start blocks here, polling every second with no time limit, until a debugger
                // attaches, then breaks into it.
                if (Settings.Default.Debug)
                {
                    m_Logger.Info("Waiting for Debugger");

                    while (!Debugger.IsAttached)
                        Thread.Sleep(m_DebuggerAttachTimeOut);

                    Debugger.Break();
                }

                if (!FarmManager.IsConnected)
                {
                    // A missing farm connection fails the start outright, and the retry timer is
                    // never created.
                    throw new ApplicationException(FarmManager.ImportServerNotConnectedToFarm);
                }

                // A due time of zero runs the first InitService at once on a thread pool thread;
                // the period arguments are days, hours, minutes, seconds, so a setting of 5
                // retries every 5 minutes.
                m_ConnectionCheckingTimer = new Timer(new TimerCallback(InitService), null, new TimeSpan(0, 0, 0), new TimeSpan(0, 0, Settings.Default.ConnectionCheckingInterval, 0));
            }
            catch (Exception ex)
            {
                m_Logger.Error("The service failed to start", ex);
                // Rethrowing lets the service control manager see the failed start.
                throw;
            }
        }

        private void InitService(object stateInfo)
        {
            try
            {
                Init();

                m_Logger.Info("Service started successfully");

                // The first tick can run before the Timer constructor's result has been stored,
                // which the null check covers.
                if (m_ConnectionCheckingTimer != null)
                {
                    m_ConnectionCheckingTimer.Dispose();
                }
            }
            catch
            {
                // Init has already logged the details through log4net; this adds a Windows event
                // log entry, and the timer tries again on its next tick.
                LogError("The service failed to initialize");
            }
        }

        /// <summary>
        ///     Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            m_Logger.Info("The service received stop command");
            // m_Monitor is null until an Init attempt succeeds, so nothing is stopped in that
            // case.
            m_Monitor?.Stop();
        }

        #endregion

        #region Trace

        protected void LogError(string message)
        {
            LogEvent(message, EventLogEntryType.Error);
        }

        protected void LogWarning(string message)
        {
            LogEvent(message, EventLogEntryType.Warning);
        }

        protected void LogInfo(string message)
        {
            LogEvent(message, EventLogEntryType.Information);
        }

        private void LogEvent(string msg, EventLogEntryType t)
        {
            // Serializes writes from timer threads and the service thread; ServiceName is used as
            // the event source.
            lock (m_SPSServiceSyncRoot)
            {
                EventLog.WriteEntry(ServiceName, msg, t);
            }
        }

        #endregion
    }
}
