/*
 * Runs research notebook exports on background threads and tracks each one by a token. Export
 * records a processing entry for a new token, then starts a thread that loads the user's notebook
 * pages, passes them to the chosen IExportWorker and saves the resulting bytes under the token. If
 * something fails, the thread reports an error under the token instead. Running jobs are listed in
 * m_Workers, which the worker threads and a five-second watchdog timer share under a lock. The
 * watchdog aborts any job older than one minute and reports it as an export timeout.
 */
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.Longitude.Common.FileDownload;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
    internal class ResearchNotebookExporter
    {
        private readonly UnityContainerLoader m_UnityContainerLoader;
        private readonly ILongitudeLog m_Logger;
        private readonly IConfigurationStorage m_Storage;
        private readonly IResearchNotebookRepository m_ResearchNotebookRepository;
        private readonly ISecurityProvider m_SecurityProvider;
        private readonly IFrameworkWrapper m_FrameworkWrapper;
        private readonly IDatabaseChecker m_DatabaseChecker;
        private readonly IDownloadProxy m_DownloadProxy;

        /// <summary>
        /// Held here so the watchdog keeps a live reference; it fires CheckWorkerThreadsCallback
        /// every five seconds.
        /// </summary>
        private System.Threading.Timer m_Timer;
        /// <summary>
        /// Abort state passed by the watchdog. ExportCallback compares against it to tell a timeout
        /// abort apart from other failures, which it reports itself.
        /// </summary>
        private const string WorkerTimeoutState = "WorkerTimeoutState";
        /// <summary>
        /// Jobs currently running; every access locks the list itself.
        /// </summary>
        private readonly List<WorkerData> m_Workers = new List<WorkerData>();
        /// <summary>
        /// Serializes watchdog runs, so two overlapping timer callbacks never check workers at the
        /// same time.
        /// </summary>
        private readonly object m_TimerSyncRoot = new object();

        public ResearchNotebookExporter(IConfigurationStorage storage,
                                        IResearchNotebookRepository researchNotebookRepository,
                                        ISecurityProvider securityProvider,
                                        IFrameworkWrapper frameworkWrapper,
                                        IDatabaseChecker databaseChecker,
                                        IDownloadProxy downloadProxy,
                                        UnityContainerLoader unityLoader)
        {
            m_UnityContainerLoader = unityLoader;
            m_Logger = m_UnityContainerLoader.LogManager.GetLogger(typeof(ResearchNotebookExporter));
            m_Storage = storage;
            m_ResearchNotebookRepository = researchNotebookRepository;
            m_SecurityProvider = securityProvider;
            m_FrameworkWrapper = frameworkWrapper;
            m_DatabaseChecker = databaseChecker;
            m_DownloadProxy = downloadProxy;

            // Due time zero starts the checks at once; they then repeat every 5 seconds.
            m_Timer = new Timer(state => CheckWorkerThreadsCallback(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            m_Logger.Debug("ResearchNotebookExporter: new timer is created");
        }

        private void CheckWorkerThreadsCallback()
        {
            try
            {
                lock (m_TimerSyncRoot)
                {
                    // A snapshot is taken under the lock, so the logging and time checks below run
                    // without holding m_Workers.
                    List<WorkerData> workersCopy;
                    lock (m_Workers)
                    {
                        workersCopy = new List<WorkerData>();
                        workersCopy.AddRange(m_Workers);
                    }

                    foreach (WorkerData workerData in workersCopy)
                    {
                        m_Logger.Debug($"Worker {workerData.Id} for thread {workerData.WorkerThread.ManagedThreadId} is processing for {DateTime.UtcNow - workerData.StartTime}");
                        // Age is measured from the StartTime set in Export. With 5-second ticks, a
                        // job started at 0 s is first found over the limit at the first tick after
                        // 60 s, so roughly between 60 and 65 s.
                        if ((DateTime.UtcNow - workerData.StartTime) > TimeSpan.FromMinutes(1))
                        {
                            m_Logger.Debug($"Worker {workerData.Id} has to be aborted");
                            lock (m_Workers)
                            {
                                // Rechecked under the lock because the worker may have finished
                                // and removed itself after the snapshot. Holding the lock also
                                // keeps it from removing itself while the error is reported and
                                // the abort is requested.
                                if (m_Workers.Contains(workerData))
                                {
                                    m_Logger.Debug($"Aborting worker {workerData.Id}...");
                                    m_Storage.ReportFileProcessingError(workerData.Id, "Export timeout");
                                    // The timeout was reported just above, so ExportCallback
                                    // recognises this state and skips its own error report.
                                    workerData.WorkerThread.Abort(WorkerTimeoutState);
                                    m_Logger.Debug($"Thread.Abort called for worker {workerData.Id}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during a tick is logged here, so it does not escape the timer
                // callback.
                m_Logger.Error($"Unhandled exception in CheckWorkerThreadsCallback", ex);
            }
        }

        /// <summary>
        /// Returns the token at once. The processing record is created under elevated privileges
        /// before the thread starts, so it exists by the time the caller holds the token.
        /// </summary>
        public Guid Export(Guid userId, IExportWorker actualWorker, bool withPreviews)
        {
            Guid token = Guid.NewGuid();
            m_Logger.Debug($"Export called. Generated token is: {token}");
            m_SecurityProvider.RunWithElevatedPrivileges(() => m_Storage.AddFileProcessingRecord(token));

            // The thread is left null here; the worker thread fills it in itself.
            var workerData = new WorkerData(token, userId, DateTime.UtcNow, null, actualWorker, withPreviews);
            // As a background thread, it does not keep the process alive if it is still running at
            // shutdown.
            var thread = new Thread(ExportCallback) { IsBackground = true };
            thread.Start(workerData);

            return token;
        }

        private void ExportCallback(object state)
        {
            //No privileges needed for the moment, Duplicate Identity Token
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            //Lets store all the privileges in currently running thread
            if (identity != null)
            {
                System.Threading.Thread.CurrentPrincipal = new WindowsPrincipal(new WindowsIdentity(identity.Token));
                m_Logger.Debug("Current identity has deen duplicated.");
            }
            else
            {
                m_Logger.Debug("Current identity was not found.");
            }

            // Placeholder, so the catch block has a non-null WorkerData to remove and report
            // against even if the cast below fails.
            WorkerData data = new WorkerData();
            try
            {
                data = (WorkerData)state;
                // The thread records itself before joining m_Workers, so the watchdog never sees a
                // job without a thread.
                data.WorkerThread = Thread.CurrentThread;
                m_Logger.Debug($"ExportCallback is called for token {data.Id}");

                lock (m_Workers)
                {
                    // Registration happens only once the thread runs, but the age check still
                    // counts from the StartTime set in Export.
                    m_Workers.Add(data);
                }

                List<NotebookPage> pages = null;

                try
                {
                    // Pages are loaded under elevated privileges, and WithPreviews decides which
                    // repository query runs.
                    m_SecurityProvider.RunWithElevatedPrivileges(() => pages = GetUserNotebookData(data.WithPreviews, data.UserId));
                }
                catch (Exception)
                {
                    // A loading failure first triggers a database status check and is then
                    // rethrown to the outer handler, which reports it.
                    m_DatabaseChecker.CheckDatabaseStatus();
                    throw;
                }

                // The worker itself runs without elevated privileges; only saving its bytes under
                // the token is elevated.
                var exportResult = data.ExportWorker.Export(pages, m_DownloadProxy);
                m_SecurityProvider.RunWithElevatedPrivileges(() => m_Storage.SaveFile(data.Id, exportResult));

                // This Remove runs under the lock on m_Workers, which the watchdog uses.
                lock (m_Workers)
                {
                    m_Workers.Remove(data);
                }

                m_Logger.Debug($"ExportCallback successfully finished for token {data.Id}");
            }
            catch (Exception ex)
            {
                m_Logger.Error("Unhandled exception in ExportCallback", ex);

                lock (m_Workers)
                {
                    m_Workers.Remove(data);
                }

                // Errors are reported against the token unless this is the watchdog's timeout
                // abort, which was already reported as "Export timeout".
                var abortException = ex as ThreadAbortException;
                if (abortException == null || !Equals(WorkerTimeoutState, abortException.ExceptionState))
                {
                    m_SecurityProvider.RunWithElevatedPrivileges(() => m_Storage.ReportFileProcessingError(data.Id, ex.Message));
                }
            }
        }

        /// <summary>
        /// Without previews, the repository's Excel export query is used. With previews, the full
        /// notebook is loaded, passing an empty string as the second argument.
        /// </summary>
        private List<NotebookPage> GetUserNotebookData(bool withPreviews, Guid userId)
        {
            if (!withPreviews)
            {
                return m_ResearchNotebookRepository.GetDataForExportToExcel(userId);
            }

            return m_ResearchNotebookRepository.GetUserNotebook(userId, "");
        }

        /// <summary>
        /// Per-job state shared by Export, the worker thread and the watchdog. Only WorkerThread is
        /// writable, because the thread assigns it once it starts.
        /// </summary>
        private class WorkerData
        {
            public readonly Guid Id;
            public readonly Guid UserId;
            public readonly bool WithPreviews;
            public readonly DateTime StartTime;
            public Thread WorkerThread;
            public readonly IExportWorker ExportWorker;
            
            public WorkerData(Guid id, Guid userId, DateTime startTime, Thread workerThread, IExportWorker exportWorker, bool withPreviews)
            {
                Id = id;
                UserId = userId;
                WithPreviews = withPreviews;
                StartTime = startTime;
                WorkerThread = workerThread;
                ExportWorker = exportWorker;
            }

            /// <summary>
            /// Used only for the placeholder in ExportCallback.
            /// </summary>
            public WorkerData()
            {
            }
        }
    }
}
