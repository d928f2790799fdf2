/*
 * Runs the import server as a single-instance console process. Main takes a named mutex and ends
 * leftover helper processes. When the server belongs to a farm, Main builds an Importer from a
 * Unity container and settings, checks that the source directory is writable, and hands control to
 * Start. Start drives ImportLoop, which drains pending files into the importer in same-timestamp
 * batches and blocks on an auto-reset event between passes. Abort and the ImportComplete handler
 * set that event to end the wait, and an exception recorded by ImportComplete makes Start report a
 * fatal result, which Main returns as the process exit code.
 */
using System;
using System.Configuration;
using RallaRen.Longitude.Administration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using System.IO;
using System.Reflection;
using RallaRen.SmartPreviews.DAL.Repositories;
using Import.Properties;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Domain.Services;
using System.Linq;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.DocumentPreviewManager;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.SharepointProvider;
using RallaRen.Utils;
using RallaRen.Longitude.Import;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// Main creates one instance and keeps it in a static field, so the static event handlers can
    /// reach it to log or to abort.
    /// </summary>
    public class ImporterApplication : IDisposable
    {
        #region Members

        //establish a trace switch to control the amount of logging information that you produce.
        static private TraceSwitch m_ImportApplicationSwitch =
            new TraceSwitch("Importer Application", "Log messages from the import process");

        /// <summary>
        /// This is how long ImportLoop blocks on the event in each pass, one minute by default.
        /// Start also waits this long after an InvalidOperationException. A timed-out wait is not
        /// an error; the loop just re-checks its continue condition.
        /// </summary>
        public TimeSpan ImporterWaitLimit = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Set only after ConfigureImporter succeeds. The error handlers treat non-null as meaning
        /// the trace listener is installed, and write to the log instead of stderr.
        /// </summary>
        private static ImporterApplication m_AppInstance;

        /// <summary>
        /// Name passed to LogHelper.CreateListener when SetTraceListener replaces the trace
        /// listeners.
        /// </summary>
        private const string ImportServerLogName = "ImportServerLog";
        private string m_SourceDirectory;
        private IPendingFilesProvider m_PendingFilesProvider;

        /// <summary>
        /// Written by ImportComplete unless the user aborted. When it is non-null, Start's finally
        /// block replaces any earlier return code with ImportFatalException.
        /// </summary>
        private Exception m_ImportException;
        private IImporter m_Importer;
        /// <summary>
        /// Once Abort sets this, later ImportComplete calls no longer overwrite m_ImportException,
        /// so the first recorded failure is kept.
        /// </summary>
        private bool m_UserAborted;

        /// <summary>
        /// Starts unsignaled. Each Set releases exactly one WaitOne and then resets, so one signal
        /// ends one wait in ImportLoop or Start.
        /// </summary>
        private AutoResetEvent m_AwakeImporter;

        /// <summary>
        /// Files loaded from the provider and not yet handed out. GetNextChunk consumes them from
        /// the front and asks the provider again only when the buffer is null or empty.
        /// </summary>
        private string[] m_PendingFiles;
        #endregion

        #region Ctor
        /// <summary>
        /// Only stores the collaborators and creates the unsignaled event. No work starts until
        /// Start is called.
        /// </summary>
        public ImporterApplication(IPendingFilesProvider pendingFilesProvider, IImporter importer, string sourceDirectory)
        {
            m_PendingFilesProvider = pendingFilesProvider;
            m_Importer = importer;
            m_AwakeImporter = new AutoResetEvent(false);
            m_SourceDirectory = sourceDirectory;
        }
        #endregion


        #region Main
        /// <summary>
        /// Wait for the debugger to start.
        /// </summary>
        [Conditional("REMOTEDEBUG")]
        private static void WaitForDebugger()
        {
            Console.WriteLine("Press enter to continue (you can attach debugger before if you want).");
            Console.ReadLine();
        }

        /// <summary>
        /// Returns an AppErrorCode as the process exit code: 0 for success or for a server that is
        /// not in a farm, and a negative value for each failure. The steps run in a fixed order:
        /// register the crash handler, take the mutex, set the log path, end stray processes, fix
        /// the working directory, and only then configure and run the import.
        /// </summary>
        public static int Main(string[] args)
        {
            Boolean createdNew = false;
            AppErrorCode returnCode = AppErrorCode.NoError;
            Mutex mutex = null; //mutex used to single thread here, also acts as a named semaphore for the import server
            // Registered before anything else, so an exception on any thread from here on is
            // reported even before the trace listener exists.
            AppDomain.CurrentDomain.UnhandledException += AppDomainExceptioHandler;

            // If the mutex already exists, createdNew is false and initiallyOwned is ignored. This
            // process then does not own it and exits with AlreadyRunning (-105) without importing.
            try
            {
                // don't use current process name to construct mutex name, 
                // as it can be varying depending on how the process was started
                mutex = new Mutex(initiallyOwned:true, // technically we acquire mutex right away, so why not create owned it?
                    name:Assembly.GetExecutingAssembly().FullName,
                    createdNew:out createdNew);

                if (!createdNew)
                {
                    Console.Error.WriteLine("Another Instance is already running");
                    return (int)AppErrorCode.AlreadyRunning;
                }

                // The import log (App.config's %property{LogPath}) goes to the server's log folder; set before anything is logged.
                log4net.GlobalContext.Properties["LogPath"] = ServerSettings.Current.LogDirectory;

                var terminator = new ProcessTerminator(processesNames: new[] { "PreviewGeneratorV5"
                                                                                   , "OCRTessnet2_32"
                                                                                   , "OCRTessnet2_64" },
                                                   ownerName: Environment.UserDomainName + @"\" + Environment.UserName); // the owner as WMI names it; WMI (System.Management) is not on Mono
                terminator.ProcessTermination += (sender, eventArgs) => LogHelper.WriteInfo(
                              message: $"{eventArgs.ProcessName} process with ID {eventArgs.PID} found running. Recycling process",
                              traceSwitch: m_ImportApplicationSwitch);

                try
                {
                    // Failing to end a process is only logged as a warning, and startup continues.
                    terminator.TerminateProcesses();
                }
                catch (ProcessTerminationException ex)
                {
                    LogHelper.WriteWarning(message: ex.Pid.HasValue ? $"Process with ID {ex.Pid.Value} could not be terminated" : "Error while process termination",
                                comment: ex.Message,
                                traceSwitch: m_ImportApplicationSwitch);
                }

                //set the directory environnement variable to where the the executable resides.
                //The working directory <Current Directory must be different depending
                //on whether the service is running or the application is launched.
                var sDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Setting CurrentDirectory to an empty string would throw, so the change is made
                // only when the assembly location yields a directory. Relative paths used later
                // then resolve against the executable's folder.
                if (!String.IsNullOrEmpty(sDir))
                    Environment.CurrentDirectory = sDir;

                // A server outside a farm prints a notice and exits with NoError, so an unjoined
                // machine does not count as a failure.
                if (FarmManager.IsConnected)
                {
                    // Done before ConfigureImporter so that the container and importer setup
                    // messages reach the import server log.
                    SetTraceListener();

                    //Create a Importer
                    //-----------------
                    AppErrorCode error;
                    // Exceptions thrown while building the importer, including a bad font mapping
                    // file, are not caught here. They reach the catch blocks below and map to
                    // ImportFatalException.
                    var importer = ConfigureImporter(out error);
                    if (importer != null)
                    {
                        m_AppInstance = new ImporterApplication(pendingFilesProvider: new PendingFilesProvider(m_ImportApplicationSwitch),
                                                                importer: importer,
                                                                sourceDirectory: ServerSettings.Current.ImportProcess.ImportSourceDirectory);
                        // The writability check runs before Start. A directory that cannot take a
                        // new file stops the run with SourceDirectoryError (-101).
                        error = CheckDirectory(m_AppInstance.m_SourceDirectory);
                        if (Failed(error)) returnCode = error;
                        else
                        {
                            LogHelper.WriteVerbose("Application Started", m_ImportApplicationSwitch);
                            // Subscribed before Start blocks, so an application exit notice during
                            // the import loop calls Abort on the instance that was just created.
                            MessageLoop.ApplicationExit += MessageLoop_ApplicationExit;
                            returnCode = m_AppInstance.Start();
                        }
                    }
                    else
                        returnCode = error;
                }
                else
                {
                    Console.Out.WriteLine(FarmManager.ImportServerNotConnectedToFarm);
                    returnCode = AppErrorCode.NoError;
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("Invalid Command line argument");
                Console.Error.WriteLine("{0} {1}", ex.Message, ex.StackTrace);
                DisplayCommandLineHelp();
                return (int)AppErrorCode.InvalidArgument;
            }
            catch (Exception ex)
            {
                // The catch does not rethrow, so the process exits normally with
                // ImportFatalException (-104).
                returnCode = AppErrorCode.ImportFatalException;
                var msg = string.Format("Unhandled Exception -{0}-: {1}", ex.GetType(), ex);
                if (m_AppInstance != null)
                    LogHelper.WriteError(msg, m_ImportApplicationSwitch);
                else
                {
                    Console.Error.WriteLine(msg);
                }
            }
            finally
            {
                // If single instance, signal to other instances (safely) that we are done and release the mutex.
                if (createdNew && mutex != null)
                {
                    // Only the process that created the mutex owns it. ReleaseMutex from a process
                    // that does not own it would throw, which is why createdNew is checked.
                    mutex.ReleaseMutex();
                }
            }

            // A non-zero code is logged as an error and success as verbose. Nothing is logged when
            // startup failed before the instance existed.
            if (m_AppInstance != null)
            {
                string msg = $"Application exited with code {returnCode}.";
                if (returnCode != 0)
                    LogHelper.WriteError( msg, m_ImportApplicationSwitch);
                else
                    LogHelper.WriteVerbose(msg, m_ImportApplicationSwitch);
            }

            return (int)returnCode;
        }

        /// <summary>
        /// Only reports the exception; it does not stop the runtime from ending the process.
        /// </summary>
        private static void AppDomainExceptioHandler(object sender, UnhandledExceptionEventArgs args)
        {
            var msg = string.Format("Unhandled Exception -{0}-: {1}",
                                                args.ExceptionObject.GetType(), args.ExceptionObject);
            if (m_AppInstance != null)
                LogHelper.WriteError(msg, m_ImportApplicationSwitch);
            else
            {
                Console.Error.WriteLine(msg);
            }
        }

        private static void DisplayCommandLineHelp()
        {
            // Prints the command-line usage; Main shows it after an ArgumentException.
            Console.WriteLine(string.Format("Syntax is: {0}.exe [options] [sourceDirectory]" +
                "\nValues for missing parameters will be read from the configuration file.",
                System.Diagnostics.Process.GetCurrentProcess().ProcessName));
            Console.WriteLine("  /filter:[on|off] Filter the incoming documents or not");
            Console.WriteLine("  /cleanup:[on|off] Delete the incoming documents once imported");
            Console.WriteLine("  /h or /? Display this message");
            Console.WriteLine();
            Console.WriteLine("Filtering Options:");
            Console.WriteLine("  /r:<filePath> Path to the fileRule");
            Console.WriteLine("  /s:<serverName> DNS resolvable name of the Sharepoint Server");
            Console.WriteLine("DataBase Options:");
            Console.WriteLine("  /target:<connection String> The connection string to use to connect to the backend database");
        }

        private static void SetTraceListener()
        {
            // Clear also removes the default listener, so trace output goes only to the import log
            // listener. AutoFlush writes each message at once.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(LogHelper.CreateListener(ImportServerLogName));
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Builds the container in two stages. The first applies the named or default section from
        /// the config file. The second resolves IConfigurationSettingsRepository from that first
        /// stage and, if the repository reports a configuration connection string, applies the
        /// container named "Repositories." followed by the storage type name. With an empty
        /// connection string, storage-specific registrations are skipped, and later resolves that
        /// need them would fail.
        /// </summary>
        protected static IUnityContainer GetContainer()
        {
            LogHelper.WriteVerbose("GetContainer called.", m_ImportApplicationSwitch);

            var container = new UnityContainer();

            UnityConfigurationSection section
              = (UnityConfigurationSection)
                ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
            if (string.IsNullOrEmpty(Settings.Default.UnityContainerName))
            {
                // Configure the Unity container using the app.config information
                section.Configure(container);
            }
            else
                section.Configure(container, Settings.Default.UnityContainerName);

            // Unity throws on Resolve if the first stage did not register this interface, so the
            // base configuration must contain it.
            var configurationSettingsRepository = container.Resolve<IConfigurationSettingsRepository>();
            //check if storage specific should be initialized at this stage
            if (string.IsNullOrEmpty(configurationSettingsRepository.GetConfigurationStorageConnectionString()))
            {
                LogHelper.WriteVerbose("Skipping initialization of storage specific Unity container since configuration database is not initialized yet.", m_ImportApplicationSwitch);
            }
            else
            {
                var containerName = "Repositories." + configurationSettingsRepository.GetStorageType().ToString();
                LogHelper.WriteVerbose($"Configuring storage specific unity container '{containerName}'.", m_ImportApplicationSwitch);
                section.Configure(container, containerName);
            }

            LogHelper.WriteVerbose("GetContainer completed.", m_ImportApplicationSwitch);

            return container;
        }

        private string GetContainerName(IConfigurationSettingsRepository configurationSettingsRepository)
        {
            return "Repositories." + configurationSettingsRepository.GetStorageType().ToString();
        }

        private static IImporter ConfigureImporter(out AppErrorCode errorCode)
        {
            // errorCode is always NoError when this method returns; every failure leaves as an
            // exception instead. The container is disposed at the end, after every service needed
            // from it has been resolved into the importer.
            var container = GetContainer();

            //get the settings
            var serverSettings = ServerSettings.Current;
            var farm = FarmManager.CurrentFarm;
            // The farm is brought up to its minimal configuration before the index reader is
            // requested from it.
            farm.EnsureMinimalConfiguration();

            errorCode = AppErrorCode.NoError;

            //support sharepoint and cmis indexes
            var indexReader = farm.GetIndexReader();

            //create a new importer
            FileDocumentFactory fileDocumentFactory = new FileDocumentFactory();
            fileDocumentFactory.ThreadsToCalculateMd5 = Settings.Default.NumberOfMD5Threads;

            var statisticsService = container.Resolve<IDocumentStatisticsService>();
            // The failure settings all come from FailuresManagerSettings, except the file
            // extension, which comes from the import process settings. FailuresToStore is a
            // non-generic collection, so it is cast to strings. ResubmitStorage later feeds the
            // resubmit files provider.
            var failedFilesProcessingSettings = new FailedFilesProcessingSettings(
                storeFailedFiles: FailuresManagerSettings.Default.StoreFailedFiles,
                failedFilesStorage: FailuresManagerSettings.Default.FailedFilesFolder,
                failedFilesStorageSize: FailuresManagerSettings.Default.FailedFilesFolderSizeLimit,
                resubmitStorage: FailuresManagerSettings.Default.ResubmitFolder,  
                failureTypesFile: FailuresManagerSettings.Default.FailureTypesFile,
                selectedFailures: FailuresManagerSettings.Default.FailuresToStore.Cast<string>().ToList(),
                delayAfterDelete: FailuresManagerSettings.Default.DelayAfterDeleteMs,
                failedFilesExtension: serverSettings.ImportProcess.ImportMetadataFileExtension);

            // For this search service type, 10 ms makes files eligible almost at once. Otherwise
            // the configured limit applies, 12 hours by default.
            TimeSpan ageLimit = farm.SearchServiceType == SearchServiceType.GoogleSearchAppliance 
                ? TimeSpan.FromMilliseconds(10) // gsa doesnt need file age limit
                : Settings.Default.FileAgeLimit;

            var importer = new Importer(fileDocumentFactory: fileDocumentFactory,
                                        directoryManager: container.Resolve<IDirectoryManager>())
            {
                IndexReader = indexReader,
                FileAgeLimit = ageLimit,
                FailedFilesProcessingSettings = failedFilesProcessingSettings,
                StatisticsService = statisticsService
            };
            ImportServer server = FarmManager.GetFarm(ServerSettings.Current.Database).LocalImportServer;
            // The arithmetic is done in long. The default 1024 MB gives 1,073,741,824 bytes, and
            // larger limits cannot overflow an int.
            var memoryUsageLimitBytes = Settings.Default.MemoryUsageLimitMb * 1024L * 1024L;
            var documentService = new DocumentService(container.Resolve<IProcessedDocumentsRepository>());
            // The same manager object is both the importer's Converter and the ProcessManager's
            // timeouts provider, so both use one ConversionTimeout (300 s by default, five
            // minutes).
            var manager = new DocumentPreviewManager()
            {
                ConversionTimeout = TimeSpan.FromSeconds(Settings.Default.ConversionTimeout),
                DocumentService = documentService
            };
            importer.Converter = manager;
            // CPU usage and server mode come from this server's farm record. Resource use is
            // sampled every second against the memory limit.
            importer.ProcessManager = new ProcessManager(
                cpuUsage: server.CpuUsage,
                refreshRate: TimeSpan.FromSeconds(1),
                memoryUsageLimitBytes: memoryUsageLimitBytes,
                timeoutsProvider: manager,
                processObjectProvider: new AdaptivPreviewGeneratorProcessObjectProvider(), // ZaltatecCachePreviewGenerator (RallaRen.Library.DocumentPreviewGenerator), the generator that asks this server's queue
                serverMode: server.ServerMode);

            // CreateDirectory also creates any missing parent folders. The temporary directory
            // must exist before the importer and the main processing provider use it.
            if (!Directory.Exists(serverSettings.ImportProcess.ImportTemporaryDirectory))
            {
                Directory.CreateDirectory(serverSettings.ImportProcess.ImportTemporaryDirectory);
            }

            importer.ProcessingDirectory = serverSettings.ImportProcess.ImportTemporaryDirectory;

            if (!Directory.Exists(serverSettings.ImportProcess.ImportTemporaryDirectory))
            {
                Directory.CreateDirectory(serverSettings.ImportProcess.ImportTemporaryDirectory);
            }

            importer.ProcessingDirectory = serverSettings.ImportProcess.ImportTemporaryDirectory;

            // Looked up next to the entry assembly, not in the working directory.
            var fontMappingConfigFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "FontMapping.config");
            if (File.Exists(fontMappingConfigFilePath))
            {
                try
                {
                    // Opened read-only with FileShare.Read, so other readers are not locked out
                    // while the mapping loads.
                    using (var stream = new FileStream(fontMappingConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        global::RallaRen.DocumentConversion.Settings.Default.LoadFontMapping(stream);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteError(ex.ToString(), m_ImportApplicationSwitch);
                    LogHelper.WriteError($"Failed to start application: can't load font mapping configuration file {fontMappingConfigFilePath}. " +
                        $"Check that: 1) FontMapping.config is valid XML file 2) XML format complies with documentation. " +
                        $"To continue import process without custom font mapping configuration delete or rename FontMapping.config file", m_ImportApplicationSwitch);
                    
                    // Rethrown after logging, so startup fails. In Main, m_AppInstance is still
                    // null at this point, so the exception is also printed to stderr and the exit
                    // code is ImportFatalException.
                    throw;
                }
            }
            else
            {
                // A missing file is only a warning; import continues without a custom font
                // mapping.
                LogHelper.WriteWarning($"Font mapping configuration file is not found at {fontMappingConfigFilePath}. Import process will operate without custom font mapping configuration loaded.", m_ImportApplicationSwitch);
            }



            // Two providers: one reads the temporary processing directory, and the other reads the
            // resubmit folder from the failure settings.
            importer.MainProcessingFilesProvider = new ProcessingFilesProvider(serverSettings.ImportProcess.ImportTemporaryDirectory);
            importer.ResubmitProcessingFilesProvider = new ProcessingFilesProvider(failedFilesProcessingSettings.ResubmitStorage);

            container.Dispose();
            return importer;
        }

        #endregion

        #region Controls

        /// <summary>
        /// Main returns these as the exit code. 0 means success, and each failure has its own
        /// negative value from -100 to -106.
        /// </summary>
        public enum AppErrorCode : int
        {
            NoError = 0,
            InvalidArgument = -100,
            SourceDirectoryError = -101,
            SpsServerNoAccess = -102,
            DataBaseConnectionFailed = -103,
            ImportFatalException = -104,
            AlreadyRunning = -105,
            ImportDenied = -106
        }

        /// <summary>
        /// Runs the loop, and stops the importer only when the loop returns without throwing. Each
        /// exception type maps to a return code and log messages. In the finally block, an
        /// exception recorded by ImportComplete takes precedence over whatever a catch set. An
        /// error is logged only when the result is a failure and a summary exists.
        /// </summary>
        public ImporterApplication.AppErrorCode Start()
        {
            // Subscribed before the loop starts, so a completion or failure raised during the
            // first pass still signals the event.
            m_Importer.ImportComplete += this.ImportComplete;

            AppErrorCode returnCode = AppErrorCode.NoError;

            string msgSummary = null;
            string msgRegress = null;
            try
            {
                ImportLoop();

                m_Importer.Stop();
            }
            catch (ArgumentException ex)
            {
                msgSummary = "Failed to Access the Source Directory " + m_SourceDirectory;
                msgRegress = String.Format("Exception is: {0} {1}", ex.Message, ex.StackTrace);
                returnCode = AppErrorCode.SourceDirectoryError;
            }
            catch (SharePointException ex)
            {
                msgSummary = "Failed to Access the Sharepoint Server - Check your parameters";
                msgRegress = String.Format("Exception is: {0} {1}", ex.Message, ex.StackTrace);
                returnCode = AppErrorCode.SpsServerNoAccess;
            }
            catch (NullReferenceException ex)
            {
                msgSummary = String.Format("Fatal Exception [{0}]", ex.GetType());
                msgRegress = String.Format("Exception is: {0} {1}", ex.Message, ex.StackTrace);
                returnCode = AppErrorCode.SpsServerNoAccess;
            }
            catch (InvalidOperationException ex)
            {
                // Documents were being fed in after the importer was in the process of stopping
                // wait for import complete before processing finishes
                // Note that the error must be deferred until incoming documents queue becomes empty
                m_AwakeImporter.WaitOne(ImporterWaitLimit, false);

                msgSummary = string.Format("Warning: Tried to import documents after the importer has terminated: {0} " +
                            "{1}", ex.Message, ex.StackTrace);
                returnCode = AppErrorCode.ImportDenied;
            }
            catch (ConverterException ex)
            {
                // Only a summary is built here, so the log entry has no separate detail text.
                msgSummary = String.Format("{0} - {1} {2}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : String.Empty);
                returnCode = AppErrorCode.ImportFatalException;

            }
            catch (Exception ex)
            {
                msgSummary = String.Format("Fatal Exception: {0}", ex.Message);
                msgRegress = String.Format("Exception is: [{0}] {1} {2}", ex.GetType(), ex.Message, ex.StackTrace);
                returnCode = AppErrorCode.ImportFatalException;
            }
            finally
            {
                // This runs even after a successful loop, so a failure reported only through the
                // completion event still turns the result into ImportFatalException.
                if (m_ImportException != null)
                {
                    msgSummary = String.Format("Import Exception: {0}", m_ImportException.Message);
                    msgRegress = String.Format("Exception is: [{0}] {1} {2}", m_ImportException.GetType(), m_ImportException.Message, m_ImportException.StackTrace);
                    returnCode = AppErrorCode.ImportFatalException;
                }

                if (Failed(returnCode) && msgSummary != null)
                {
                    LogHelper.WriteError(msgSummary, msgRegress, m_ImportApplicationSwitch);
                }
            }

            // Flushes so the final messages reach the listener before Main logs the exit code and
            // returns.
            System.Diagnostics.Trace.Flush();
            return returnCode;
        }

        /// <summary>
        /// Abort The Application - Use by the Stop for the Service, it allow for graceful termination of the processing
        /// Has to be called from a separate thread
        /// </summary>
        public void Abort()
        {
            // The flag is set before the importer is aborted, so an ImportComplete raised during
            // the abort cannot overwrite m_ImportException. The Set then wakes ImportLoop's wait,
            // which returns at once.
            m_UserAborted = true;
            m_Importer.Abort();
            m_AwakeImporter.Set();
        }

        /// <summary>
        /// Verify is the application has Failed
        /// </summary>
        /// <param name="err">the Error to Check</param>
        /// <returns>true if the application return an error</returns>
        static private bool Failed(AppErrorCode err)
        {
            // Any code other than NoError counts as a failure.
            return err != AppErrorCode.NoError ? true : false;
        }

        /// <summary>
        /// Verify that a file can be created in the directory
        /// </summary>
        /// <param name="path">the directory to check</param>
        /// <returns>NoError if the directory is usable</returns>
        static private AppErrorCode CheckDirectory(string path)
        {
            // Assumes failure, and switches to NoError only if a file named "test" can be created
            // and deleted in the directory. Any exception (a missing directory, no permission, an
            // invalid path) is logged and gives SourceDirectoryError. An existing file with that
            // name would be truncated and removed.
            AppErrorCode result = AppErrorCode.SourceDirectoryError;
            try
            {
                string testFile = Path.Combine(path, "test");
                File.Create(testFile).Close();
                File.Delete(testFile);
                result = AppErrorCode.NoError;
            }
            catch (Exception ex)
            {
                LogHelper.WriteError(string.Format("Directory {0} is invalid: {1}", path, ex.Message), m_ImportApplicationSwitch);
            }
            return result;
        }

        /// <summary>
        /// Wait for new files or event to awake the importer
        /// </summary>
        private void ImportLoop()
        {
            // Makes sure "Importing from" is logged once, and "Import completed" only if it was.
            bool loggedStartImporting = false;

            try
            {
                // ResumeImport runs once, before the first pass. ResubmitFailed runs both here and
                // at the start of every pass, so resubmitted files are picked up repeatedly.
                m_Importer.ResubmitFailed();
                m_Importer.ResumeImport();
                int pendingFilesCount;
                do
                {
                    // If too many threads, something is wrong
                    LogHelper.WriteVerbose(string.Format("Perfomance check #2: {0} process threads found.", Process.GetCurrentProcess().Threads.Count), m_ImportApplicationSwitch);

                    LogHelper.WriteVerbose("Start Processing Pending Documents", m_ImportApplicationSwitch);
                    m_Importer.ResubmitFailed();
                    // Drains the whole pending buffer in same-timestamp batches before waiting.
                    pendingFilesCount = ImportPendingFiles();
                    LogHelper.WriteVerbose("End Processing Pending Documents", m_ImportApplicationSwitch);

                    if (m_ImportApplicationSwitch.TraceInfo && !loggedStartImporting)
                    {
                        LogHelper.WriteInfo(string.Format("Importing from {0}", m_SourceDirectory), m_ImportApplicationSwitch);
                        loggedStartImporting = true;
                    }

                    LogHelper.WriteVerbose("Waiting for new documents/events", m_ImportApplicationSwitch);

                    //wait for a new file or an error
                    if (m_AwakeImporter.WaitOne(this.ImporterWaitLimit, true))
                        return;

                    // it's required to check that import has completed because
                    // importer could have finished its work and become idle earlier 
                    // if there was time delay between upload time and file age limit
                } while ((m_Importer.PendingDocumentsCount > 0) || pendingFilesCount > 0 || m_Importer.Converter.IsProcessing);

            }
            finally
            {
                // Runs even when the loop throws, so the completion message is written on failure
                // too.
                if (m_ImportApplicationSwitch.TraceInfo && loggedStartImporting == true)
                {
                    LogHelper.WriteInfo("Import completed.", m_ImportApplicationSwitch);
                }
            }
        }

        /// <summary>
        /// Calls GetNextChunk until the buffer is empty, adding up the counts returned by Import.
        /// For pending [a1, a2, b1], the first pass imports [a1, a2] and the second imports [b1],
        /// after which the buffer is empty. An IOException is logged and the next chunk is tried.
        /// New files are loaded only on a later ImportLoop pass.
        /// </summary>
        private int ImportPendingFiles()
        {
            int updatedFilesCount = 0;

            do
            {
                try
                {
                    LogHelper.WriteVerbose($"Loading next chunk of files" , m_ImportApplicationSwitch);
                    var pendingFilesChunk = GetNextChunk();
                    LogHelper.WriteVerbose($"{pendingFilesChunk?.Length ?? 0} files loaded", m_ImportApplicationSwitch);

                    if (pendingFilesChunk != null && pendingFilesChunk.Length > 0)
                    {
                        updatedFilesCount += m_Importer.Import(pendingFilesChunk);
                    }
                }
                catch (IOException ex)
                {
                    LogHelper.WriteWarning(ex.Message + ex.StackTrace, m_ImportApplicationSwitch);
                }
            } while (m_PendingFiles.Length > 0);

            return updatedFilesCount;
        }

        /// <summary>
        /// Reloads from the source directory only when nothing is left. For example, with pending
        /// [a1, a2, b1] where a1 and a2 share ticks, it returns [a1, a2] and leaves [b1]. A first
        /// file that starts no batch is dropped from the pending files.
        /// </summary>
        private string[] GetNextChunk()
        {
            // The provider is asked again only when everything loaded earlier has been handed out.
            if (m_PendingFiles == null || m_PendingFiles.Length == 0)
            {
                m_PendingFiles = m_PendingFilesProvider.LoadPendingFiles(m_SourceDirectory);
            }

            var filesToProcess = IdentifyFilesToProcess(m_PendingFiles);

            int size = filesToProcess.Length;

            if(m_PendingFiles.Length > 0)
            {
                List<string> filesList = new List<string>(m_PendingFiles);
                // Removing at least one file makes sure progress is made. When no batch is found
                // (size 0), one file is still removed, so a file that cannot be parsed cannot
                // block the buffer forever.
                filesList.RemoveRange(0, Math.Max(size, 1));
                m_PendingFiles = filesList.ToArray();
            }

            return filesToProcess;
        }

        /// <summary>
        /// A batch is the leading run of files whose parsed ticks equal those of the first file,
        /// stopping at the first file that differs. If the first file's ticks are zero or less, or
        /// its name does not parse, the result is empty. A file that throws FormatException is
        /// logged and skipped without ending the run.
        /// </summary>
        private string[] IdentifyFilesToProcess(string[] pendingFiles)
        {
            // The scan starts again at index 0, so the first file is parsed a second time and
            // becomes the first member of its batch. Order matters: files with matching ticks that
            // come after a different file wait for a later chunk.
            var filesToProcess = new List<string>();
            if (pendingFiles.Length > 0)
            {
                int ticks = 0;
                Guid guid;
                string objectId;
                try
                {
                    BaseFileDocument.ParseFileName(Convert.ToString(pendingFiles[0]),
                                       out ticks,
                                       out guid,
                                       out objectId);
                }
                catch (FormatException ex)
                {
                    LogHelper.WriteWarning(ex.Message + ex.StackTrace, m_ImportApplicationSwitch);
                }
                // ticks starts at 0, so a first file that fails to parse, or parses to zero or
                // less, makes the result empty.
                if (ticks > 0)
                    foreach (string filePath in pendingFiles)
                    {
                        try
                        {
                            int currentTicks;
                            BaseFileDocument.ParseFileName(filePath,
                                out currentTicks,
                                out guid,
                                out objectId);
                            if (ticks == currentTicks)
                                filesToProcess.Add(filePath);
                            else
                                break;
                        }
                        catch (FormatException ex)
                        {
                            LogHelper.WriteWarning(ex.Message + ex.StackTrace, m_ImportApplicationSwitch);
                        }
                    }
            }

            return filesToProcess.ToArray();
        }

        /// <summary>
        /// Logged as an error because it ends the import early. Calling Abort on the shared
        /// instance wakes the loop so that Start can stop the importer and return.
        /// </summary>
        private static void MessageLoop_ApplicationExit(object sender, EventArgs e)
        {
            LogHelper.WriteError("WM_CLOSE received.", m_ImportApplicationSwitch);
            m_AppInstance.Abort();
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// When not aborted, this records the event's exception, which is null on success. A
        /// failure also calls Abort, which keeps later events from overwriting the recorded
        /// failure. The event is always set, so a waiting ImportLoop or Start returns.
        /// </summary>
        public void ImportComplete(object sender, ImportEventArgs arg)
        {
            if (!m_UserAborted) { m_ImportException = arg.Exception; }

            if (arg.Exception != null)
            {
                Abort();
            }
            m_AwakeImporter.Set();
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // SuppressFinalize stops the runtime from running a finalizer for this object after
            // disposal.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The event is the only owned resource. When disposing is false, nothing is released.
            if (disposing)
            {
                // Free other state (managed objects).
                m_AwakeImporter.Dispose();
            }
        }
        #endregion
    }
}
