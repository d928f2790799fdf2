/*
 * Controls this machine's import server through the Windows service control manager and task
 * scheduler. A monitoring service and the scheduled import task do offline work, a generation
 * service does online work, and combined mode uses all three. Start first runs Stop(false), then
 * enables the task and starts the services the mode needs; Stop disables the task, stops both
 * services and ends any running import. Stopping a service also writes Disabled as its registry
 * start mode and starting writes Automatic, so the start mode follows the last command. Status is
 * recomputed from live service and task states on each read, and the log-level methods rewrite
 * log4net settings in installed configuration files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using RallaRen.Utils;
using RallaRen.Utils.Services;
using RallaRen.Longitude.Administration;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;

namespace RallaRen.Longitude.Administration
{
    public class ImportServer : BaseImportServer
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof (ImportServer));
        /// <summary>
        /// Service names, not display names, are what ServiceController and the registry key under
        /// SYSTEM\CurrentControlSet\Services are looked up by.
        /// </summary>
        public const string MonitoringServiceName = "SharePoint Indexing Monitoring Service v5";
        public const string MonitoringServiceDisplayname = "Smart Previews Indexing Monitoring Service";
        public const string GenerationServiceName = "Smart Previews Generation Service";
        public const string GenerationServiceDisplayname = "Smart Previews Generation Service";
        /// <summary>
        /// Scheduled task that runs imports; enabling, stopping and status reads all look it up by
        /// this name, and a missing task is skipped or reported as Disabled.
        /// </summary>
        private const string ImportTaskName = "ImportV5";

        /// <summary>
        /// Wait limit for a service to reach Running or Stopped, in TimeSpan ticks of 100 ns:
        /// 200,000,000 ticks is 20 seconds.
        /// </summary>
        private const long ServiceLatency = 200000000;

        /// <summary>
        /// The services and the import task run under Windows' service control manager and task scheduler.
        /// Elsewhere (Mono on Linux, where ServiceController and TaskService throw) none of them is installed:
        /// they count as stopped and are left alone, as a missing task is.
        /// </summary>
        private static bool HostHasServices => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Overload without a service id, used by LocalImportServerCreator for this machine;
        /// ImportServerLoader uses the overload that takes one.
        /// </summary>
        public ImportServer(string name, int order, string adminUrl, float cpuUsage, ImportServerMode mode) : base(name, order, adminUrl, cpuUsage, mode)
        {}

        public ImportServer(string name, int order, string adminUrl, float cpuUsage, int serviceId, ImportServerMode mode) : base(name, order, adminUrl, cpuUsage, serviceId, mode)
        {}

        //***********************************************************************
        #region BaseImportServer Members
        //***********************************************************************

        public override void Start()
        {
            m_Log.Info("Start. Called.");

            // Stopping first, with pending documents kept, puts services and task in a known
            // state, so starting an already running server restarts it; afterwards only the
            // services the mode needs are left Automatic.
            Stop(false);

            DoStart(0);
            
            m_Log.Info("Start. Completed.");
        }

        public override void StartWithDelay(int msecDelay)
        {
            m_Log.Info("StartWithDelay. Called.");

            // Unlike Start, nothing is stopped first: running services are kept, and the calling
            // thread then blocks for msecDelay milliseconds after the services are up.
            DoStart(msecDelay);

            m_Log.Info("StartWithDelay. Completed.");
        }

        public override void Stop(bool removePendingDocuments)
        {
            m_Log.Info("Stop. Called.");

            // The task is disabled before the services stop so the scheduler cannot launch a new
            // import during shutdown; running instances are ended only after that.
            EnableTasks(false);

            // Both services are stopped whatever the mode, and each is left with the Disabled
            // start mode.
            StopService();

            TerminateRunningTasks();

            if(removePendingDocuments)
            {
                // Clearing comes last, after any running import task has been stopped.
                RemovePendingDocuments();
            }

            m_Log.Info("Stop. Completed.");
        }

        /// <summary>
        /// In online mode only the generation service is stopped, and the task and the pending
        /// documents are left alone. In offline and combined modes, the task, the monitoring service
        /// and any running import are stopped; in combined mode the generation service is stopped too.
        /// </summary>
        public void StopBasedOnState(bool removePendingDocuments)
        {
            if (ServerMode != ImportServerMode.OnlineMode)
            {
                EnableTasks(false);

                // Only the monitoring service here; the generation service is handled below, so
                // online mode can stop it without touching the task.
                StopService(MonitoringServiceName);

                TerminateRunningTasks();

                if(removePendingDocuments)
                {
                    RemovePendingDocuments();
                }
            }

            // Combined mode passes both checks and so stops the task, the monitoring service and
            // the generation service.
            if (ServerMode != ImportServerMode.OfflineMode)
            {
                StopService(GenerationServiceName);
            }
        }

        public override void Recycle(int delay)
        {
            // Pending documents are kept; StartWithDelay then re-enables and starts only what the
            // mode uses and blocks for the delay afterwards.
            StopBasedOnState(false);
            StartWithDelay(delay);
        }

        public override void Recycle()
        {
            m_Log.Info("Recycle. Called.");

            var monitoringStatus = GetServiceStatus(ServerMode == ImportServerMode.OnlineMode ? GenerationServiceName : MonitoringServiceName);

            m_Log.Info("Recycle. Monitoring service status = " + monitoringStatus);

            // A checked service (the generation service in online mode, otherwise the monitoring
            // service) that is stopped or stopping means the server was already
            // stopped on purpose. Recycling it then would start it again against the operator's
            // intent.
            switch (monitoringStatus)
            {
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StopPending:
                    break;
                default:
                    // Both services are stopped and set Disabled, then StartService re-enables and
                    // starts only those the mode uses; in offline mode, for example, the
                    // generation service ends stopped and Disabled. The import task is not
                    // touched.
                    StopService();
                    StartService();
                    break;
            }

            m_Log.Info("Recycle. Completed.");
        }

        public override ServerStatus Status
        {
            // Computed on every read by querying the service control manager and task scheduler,
            // so two reads can differ.
            get { return GetStatus(); }
        }

        public string GetLogLevel()
        {
            // Only WebAdmin\Logging.config is read; SetLogLevel writes the same level into it
            // along with the other files, so after a successful SetLogLevel this returns that
            // level.
            var configurationFilePath = Path.Combine(ServerSettings.Current.InstallDirectory, "WebAdmin", "Logging.config");
            var configuration = XDocument.Load(configurationFilePath);
            // Reads the value attribute of log4net/root/level, with log4net as the document's root
            // element; a missing attribute yields null.
            return (string)configuration.Element("log4net").Element("root").Element("level").Attribute("value");
        }

        public void SetLogLevel(string logLevel)
        {
            // Status reads live state; on a host without Windows services it is always Stopped, so
            // the check always passes there.
            if (Status != ServerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot change log level because the server is not in a 'Stopped' state.");
            }

            // Paths are relative to the install directory and rewritten in this order, so a
            // failure on one file leaves the earlier files changed and the later ones untouched.
            var configurationFiles = new string[]
                {
                      Path.Combine("Bin", "ZaltatecCachePreviewGenerator.exe.config"),
                      Path.Combine("Bin", "ImportV5.exe.config"),
                      Path.Combine("Bin", "PreviewGeneratorService.exe.config"),
                      Path.Combine("Bin", "PreviewGeneratorV5.exe.config"),
                      Path.Combine("Bin", "SpsMonitoringService.exe.config"),
                      Path.Combine("WebAdmin", "Logging.config")
                };

            foreach (var fileName in configurationFiles)
            {
                var path = Path.Combine(ServerSettings.Current.InstallDirectory, fileName);
                SetLogLevelInConfigFile(path, logLevel);
            }

            // Each service is touched only if its registry key exists; it is stopped, its
            // configuration edited and started again, which leaves its start mode Automatic.
            TryUpdateLogLevelForLocalService("Cews", logLevel);
            TryUpdateLogLevelForLocalService("FastProxyWindowsService", logLevel);
        }

        #endregion

        //***********************************************************************
        #region Private Methods
        //***********************************************************************

        private void EnableTasks(bool enable)
        {
            if (!HostHasServices) return;
            using (TaskService tasks = new TaskService())
            {
                EnableTask(tasks, ImportTaskName, enable);
            }
        }

        private void EnableTask(TaskService tasks, string taskName, bool enable)
        {
            // A missing task is skipped silently, so enabling or disabling never fails on a server
            // without the task.
            using (Task task = tasks.GetTask(taskName))
            {
                if (task != null)
                {
                    task.Enabled = enable;
                }
            }
        }

        private void TerminateRunningTasks()
        {
            if (!HostHasServices) return;
            using (TaskService tasks = new TaskService())
            {
                TerminateTask(tasks, ImportTaskName);
            }
        }

        private void TerminateTask(TaskService tasks, string taskName)
        {
            // Polls once a second: while the task reports Running it is asked to stop and read
            // again; the loop ends when the task is missing or in any other state. Errors are
            // logged, not thrown, so Stop and StopBasedOnState go on to their next steps.
            bool keepWaiting = true;

            try
            {
                while (keepWaiting)
                {
                    Task t = tasks.GetTask(taskName);
                    if (t == null) break;

                    if (t.State == TaskState.Running)
                    {
                        t.Stop();
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        keepWaiting = false;
                    }
                }
            }
            catch (Exception exc)
            {
                m_Log.Error("TerminateTask. Error. TaskName = " + taskName, exc);
            }
        }

        private TaskState GetTaskStatus(TaskService tasks, string taskName)
        {
            Task t = tasks.GetTask(taskName);
            if (t != null)
            {
                return t.State;
            }
            // A missing task reports Disabled, which GetStatus treats as not up.
            return TaskState.Disabled;
        }

        private void StartService()
        {
            // The monitoring service is started before the generation service; each call waits for
            // its service to reach Running and throws on timeout, so a failure here leaves the
            // second service unstarted.
            if(ServerMode != ImportServerMode.OnlineMode)
            {
                StartService(MonitoringServiceName);
            }

            if (ServerMode != ImportServerMode.OfflineMode)
            {
                StartService(GenerationServiceName);
            }
        }

        private void StopService()
        {
            // Stops both services regardless of ServerMode, unlike StartService, which starts only
            // those the mode needs.
            StopService(MonitoringServiceName);
            StopService(GenerationServiceName);
        }

        private void StartService(string serviceName)
        {
            if (!HostHasServices) return;
            using (ServiceControllerEx svc = new ServiceControllerEx(serviceName))
            {
                // Automatic is written before starting because StopService leaves the service
                // Disabled, and the service control manager will not start a Disabled service.
                ChangeServiceStartMode(ServiceStartMode.Automatic,serviceName);

                // Start is called only when the service is neither running nor already starting or
                // resuming; in the pending states the code just waits below.
                if (svc.Status != ServiceControllerStatus.Running && svc.Status != ServiceControllerStatus.StartPending && svc.Status != ServiceControllerStatus.ContinuePending)
                {
                    svc.Start();
                }

                try
                {
                    // Waits up to 20 seconds; a timeout becomes an ApplicationException naming the
                    // service, with the start mode already Automatic.
                    svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(ServiceLatency));
                }
                catch (System.ServiceProcess.TimeoutException end)
                {
                    throw new ApplicationException(String.Format("Failed to start the service {0}. Please look in the Event Viewer for more information.", serviceName), end);
                }
            }
        }

        private void StopService(string serviceName)
        {
            if (!HostHasServices) return;
            using (ServiceControllerEx svc = new ServiceControllerEx(serviceName))
            {
                // Disabled is written first, so the service will not start again at boot even if
                // the stop below fails.
                ChangeServiceStartMode(ServiceStartMode.Disabled, serviceName);

                if (svc.Status != ServiceControllerStatus.Stopped && svc.Status != ServiceControllerStatus.StopPending)
                {
                    // A service that does not accept stop requests aborts the sequence with an
                    // exception, its start mode already Disabled.
                    if(!svc.CanStop)
                        throw new InvalidOperationException("The service cannot be stopped");

                    svc.Stop();
                }

                try
                {
                    // Also waits when the service was already StopPending, so the method returns
                    // only once it is Stopped or 20 seconds have passed.
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(ServiceLatency));
                }
                catch (System.ServiceProcess.TimeoutException end)
                {
                    throw new ApplicationException("Failed to stop the service " + serviceName, end);
                }
            }
        }

        private void ChangeServiceStartMode(ServiceStartMode startMode, string serviceName)
        {
            const string parameter = "Start";

            // Writes the service's Start registry value as the numeric ServiceStartMode (Automatic
            // is 2, Disabled is 4); the key is opened writable, which needs administrator rights,
            // and a missing key is skipped.
            var key = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName), true);
            key?.SetValue(parameter, (int)startMode);
        }

        private ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Off Windows every service counts as Stopped, so Recycle() does nothing there.
            if (!HostHasServices) return ServiceControllerStatus.Stopped;
            using (ServiceController controller = new ServiceController(serviceName))
            {
                m_Log.Debug("GetStatus. serviceStatus = " + controller.Status);
                return controller.Status;
            }
        }

        private void DoStart(int msecDelay)
        {
            // In online mode the import task is left as it is; other modes enable it before the
            // services start.
            if(ServerMode != ImportServerMode.OnlineMode)
            {
                EnableTasks(true);
            }

            StartService();

            // The delay runs after the services have started and blocks the calling thread; a
            // delay of 0 adds no wait.
            System.Threading.Thread.Sleep(msecDelay);
        }

        private ServerStatus GetStatus()
        {
            m_Log.Debug("GetStatus. Start.");
            if (!HostHasServices) return ServerStatus.Stopped;

            // Starts from Stopped and is raised by each part the mode uses.
            ServerStatus status = ServerStatus.Stopped;

            if(ServerMode == ImportServerMode.CombinedMode || ServerMode == ImportServerMode.OfflineMode)
            {
                TaskState taskState;
                using (TaskService tasks = new TaskService())
                {
                    taskState = GetTaskStatus(tasks, ImportTaskName);
                }

                var monitoringServiceState = GetServiceStatus(MonitoringServiceName);

                // The offline part counts as up only when the monitoring service is in any state
                // but Stopped and the task exists and is not Disabled; it is Running while an
                // import runs, otherwise Idle.
                if (monitoringServiceState != ServiceControllerStatus.Stopped && taskState != TaskState.Disabled)
                {
                    status = taskState == TaskState.Running ? ServerStatus.Running : ServerStatus.Idle;
                }
            }

            if(ServerMode == ImportServerMode.CombinedMode || ServerMode == ImportServerMode.OnlineMode)
            {
                var generationServiceState = GetServiceStatus(GenerationServiceName);

                // In combined mode a generation service that is not stopped overrides the offline
                // result: a Running task with the generation service in StartPending gives Idle. A
                // stopped generation service keeps the offline result.
                if (generationServiceState != ServiceControllerStatus.Stopped)
                {
                    status = generationServiceState == ServiceControllerStatus.Running ? ServerStatus.Running : ServerStatus.Idle;
                }
            }

            m_Log.Debug("GetStatus. End. ServerStatus = " + status);

            return status;
        }

        private void RemovePendingDocuments()
        {
            string srcPath = ServerSettings.Current.ImportProcess.ImportSourceDirectory;

            // Both directories must exist, since Directory.Delete throws on a missing path; each
            // is deleted with its contents and created again empty. If the first delete throws,
            // the temporary directory is left as it was.
            Directory.Delete(srcPath, true);

            if (!Directory.Exists(srcPath))
            {
                Directory.CreateDirectory(srcPath);
            }

            string tmpPath = ServerSettings.Current.ImportProcess.ImportTemporaryDirectory;

            Directory.Delete(tmpPath, true);

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
        }

        private void TryUpdateLogLevelForLocalService(string serviceName, string logLevel)
        {
            // A service without a registry key counts as not installed and is skipped.
            var installedPath = GetServiceInstallPath(serviceName);
            if (installedPath == null)
            {
                return;
            }

            StopService(serviceName);
            // The configuration file is taken to sit beside the executable: an ImagePath of
            // svc.exe gives svc.exe.config.
            var configFilePath = installedPath + ".config";
            SetLogLevelInConfigFile(configFilePath, logLevel);
            StartService(serviceName);
        }

        private static string GetServiceInstallPath(string serviceName)
        {
            var serviceKeyName = $"SYSTEM\\CurrentControlSet\\services\\{serviceName}";
            using (var serviceKey = Registry.LocalMachine.OpenSubKey(serviceKeyName))
            {
                // Surrounding quotes are trimmed, so a quoted ImagePath becomes a plain file path;
                // a missing key returns null.
                return serviceKey?.GetValue("ImagePath").ToString().Trim('"');
            }
        }

        private void SetLogLevelInConfigFile(string configFilePath, string logLevel)
        {
            m_Log.Debug($"Setting log level to '{logLevel}' in configuraiton file '{configFilePath}'.");
            var configuration = XDocument.Load(configFilePath);
            var log4netElement = configuration.Descendants("log4net").First();
            // The root logger is preferred; only without a root element is the logger named
            // ImportServerLog used. The first log4net element anywhere in the file is used, and
            // the chosen logger must have a level element with a value attribute, or the call
            // throws before saving.
            var loggerElement = log4netElement.Element("root") ?? log4netElement.Elements("logger").FirstOrDefault(x => (string)x.Attribute("name") == "ImportServerLog");
            loggerElement.Element("level").Attribute("value").SetValue(logLevel);
            configuration.Save(configFilePath);
        }

        #endregion
    }
}
