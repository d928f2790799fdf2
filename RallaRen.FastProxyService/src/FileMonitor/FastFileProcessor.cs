/*
 * Pulls pipeline XML files from an incoming folder and hands the parsed documents on. A
 * DirectoryMonitor pushes file paths into a shared queue guarded by its SyncRoot; a fixed number
 * of worker threads dequeue paths, open each file exclusively, parse it into a FileItem, run the
 * filter factory, carry out any requested preview deletion and pass valid documents to the output
 * router. A timer periodically checks the database connection; workers idle while it is down, and
 * a processed file is removed from disk only while the connection is flagged available. Start
 * launches the workers and monitor; Stop halts them.
 */
using RallaRen.CewsFileFilter;
using RallaRen.CewsFileFilter.FileFilters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using RallaRen.FastProxyService.FileFilters;
using RallaRen.FastProxyService.FastPipelineXml;
using RallaRen.FastProxyService.Properties;
using RallaRen.FastProxyService.Router;
using RallaRen.Library.Domain.Services.Interfaces;
using log4net;
using RallaRen.Library.ImportRules;

namespace RallaRen.FastProxyService.FileMonitor
{
    internal class FastFileProcessor
    {
        #region Fields
        private const    string LocalLowRelativePath = "LocalLow";
        /// <summary>
        /// Seconds during which a repeated monitor error with the same message is not logged again.
        /// </summary>
        private const    int    MonitoringExceptionsSuppressPeriod = 60;

        private readonly ILog                      m_Logger   = LogManager.GetLogger(typeof(FastFileProcessor));
        private readonly IDirectoryMonitor         m_DirectoryMonitor;
        private readonly Queue<string>             m_FileQueue  = new Queue<string>();
        /// <summary>
        /// Replaced by the constructor; also used as the monitor's per-poll file cap.
        /// </summary>
        private readonly int                       m_MaximumQueueLength = 10000;
        private readonly int                       m_NumberOfThreads  = 2;
        private readonly List<Thread>              m_WorkerThreads = new List<Thread>();
        private readonly TimeSpan                  m_ThreadSleepTime = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Time each exception message was last logged, keyed by message text.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_MonitoringException = new Dictionary<string, DateTime>();
        /// <summary>
        /// Interval from settings in seconds, converted to milliseconds; without AutoReset the
        /// Elapsed handler re-arms it.
        /// </summary>
        private          Timer                     m_ConnectionCheckTimer = new Timer(Settings.Default.CheckConnectionIntervalInSeconds * 1000) { AutoReset = false };
        private          bool                      m_IsStopCalled  = false;
        private          readonly FastOutputRouter m_OutputRouter;
        private          readonly FileFilterFactory m_FileFilterFactory;
        /// <summary>
        /// Written by the timer callback and by workers after SQL errors, read by every worker;
        /// false until Start's synchronous check.
        /// </summary>
        private          bool                      m_ConnectionAvailable = false;
        private readonly IDeletePreviewService     m_DeletePreviewService;
        /// <summary>
        /// URLs already marked deleted, waiting to be removed from the preview cache in one batch;
        /// guarded by locking the list.
        /// </summary>
        private readonly List<string>              m_PreviewsMarkedForDeleteList = new List<string>();
        private readonly int                       m_PreviewMarkedForDeleteLimit;
        private static readonly List<string>       m_UniqueMIMETypes = new List<string>();
        #endregion

        #region Ctor

        /// <summary>
        /// Reads all settings; %LocalLow% in the incoming-folder setting is expanded to the user's
        /// LocalLow folder.
        /// </summary>
        public FastFileProcessor(FileFilterFactory fileFilter, IDeletePreviewService deletePreviewService, FastOutputRouter outputRouter) :
            this(CalculateLocalLowFolder(Settings.Default.FastIncomingFolder), 
                 TimeSpan.FromMilliseconds(Settings.Default.PollingPeriod),
                 Settings.Default.NumberOfThreads, fileFilter, Settings.Default.MaximumQueueLength, deletePreviewService, outputRouter, Settings.Default.PreviewMarkedForDeleteLimit)
        { 
        }

        public FastFileProcessor(string path, TimeSpan refreshPeriod, int numberOfThreads, FileFilterFactory filterFactory, int maximumQueueLength
            , IDeletePreviewService deletePreviewService, FastOutputRouter outputRouter, int previewMarkedForDeleteLimit)
        {
            m_NumberOfThreads = numberOfThreads;
            m_MaximumQueueLength = maximumQueueLength;
            m_DeletePreviewService = deletePreviewService;
            m_FileFilterFactory = filterFactory;
            // The queue limit doubles as the monitor's cap, so one poll never reports more paths
            // than the queue may hold.
            m_DirectoryMonitor = new DirectoryMonitor(path, refreshPeriod, m_MaximumQueueLength);
            m_DirectoryMonitor.Error += DirectoryMonitorError;
            m_DirectoryMonitor.FilesAdded += DirectoryMonitorFilesAdded;
            m_OutputRouter = outputRouter;
            m_PreviewMarkedForDeleteLimit = previewMarkedForDeleteLimit;
        }

        #endregion

        #region Public methods

        private void DirectoryMonitorFilesAdded(object sender, DirectoryChangedEventArgs e)
        {
            EnqueueFile(e.AffectedFiles);
        }

        /// <summary>
        /// Throttles monitor errors per message: the same message at 0 s and 30 s is logged once,
        /// then again at 61 s.
        /// </summary>
        private void DirectoryMonitorError(object sender, ErrorEventArgs e)
        {
            Exception ex = e.GetException();

            DateTime lastException = m_MonitoringException.ContainsKey(ex.Message) ? m_MonitoringException[ex.Message] : DateTime.MinValue;
            if ((DateTime.Now - lastException).TotalSeconds > MonitoringExceptionsSuppressPeriod)
            {
                m_Logger.Fatal("Exception occured.", ex);
                m_MonitoringException[ex.Message] = DateTime.Now;
            }
            
        }

        /// <summary>
        /// The connection is checked synchronously before workers start, so they do not sleep on
        /// the initial false flag. The monitor starts last because its Start polls immediately and
        /// workers should already be running.
        /// </summary>
        public void Start()
        {
            m_Logger.DebugFormat("Starting FAST folder monitoring in {0}", m_DirectoryMonitor.MonitoredDirectory);
            m_IsStopCalled = false;
            CheckConnection();
            m_ConnectionCheckTimer.Elapsed += CheckConnection;
            m_ConnectionCheckTimer.Enabled = true;
            for (int i = 0; i < m_NumberOfThreads; i++)
            {
                // Threads are named "#1", "#2", … for the log messages.
                var t = new Thread(ProcessQueue) { Name = string.Format("#{0}", i + 1) };
                m_WorkerThreads.Add(t);
                t.Start();
            }
            m_DirectoryMonitor.Start();
            m_Logger.InfoFormat("Started FAST folder monitoring in {0}", m_DirectoryMonitor.MonitoredDirectory);
        }

        /// <summary>
        /// Order: stop the connection timer, stop the monitor (its final poll may still enqueue),
        /// then set the stop flag and wait up to 5 seconds per worker, aborting any that have not
        /// finished. Paths left in the queue are not processed.
        /// </summary>
        public void Stop()
        {
            m_ConnectionCheckTimer.Enabled = false;
            m_ConnectionCheckTimer.Dispose();
            m_ConnectionCheckTimer = null;
            m_DirectoryMonitor.Stop();
            m_MonitoringException.Clear();
            m_IsStopCalled = true;

            foreach (var thread in m_WorkerThreads)
            {
                if (!thread.Join(TimeSpan.FromSeconds(5)))
                {
                    thread.Abort();
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Re-arms the one-shot timer only while not stopping and only if Stop has not yet nulled
        /// it.
        /// </summary>
        private void CheckConnection(object sender, ElapsedEventArgs e)
        {
            if (!m_IsStopCalled)
            {
                CheckConnection();
                if (m_ConnectionCheckTimer != null)
                {
                    m_ConnectionCheckTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Any exception from the database check marks the connection unavailable; none propagates.
        /// </summary>
        private void CheckConnection()
        {
            try
            {
                RuleAction.CheckDatabaseConnection();
                m_ConnectionAvailable = true;
            }
            catch (Exception)
            {
                m_ConnectionAvailable = false;
            }
        }

        private void EnqueueFile(IEnumerable<string> files)
        {
            // The limit is checked once before the batch, so a batch is accepted whole or not at
            // all: with limit 10000 and 9999 queued, all 10000 new paths are added. A limit of 0
            // or less disables enqueuing.
            if (m_MaximumQueueLength > 0 && m_FileQueue.Count < m_MaximumQueueLength)
            {
                lock (((ICollection)m_FileQueue).SyncRoot)
                {
                    foreach (var file in files)
                    {
                        m_FileQueue.Enqueue(file);
                    }
                }

                foreach (var file in files)
                {
                    m_Logger.DebugFormat("Enqueued file {0}", file);
                }
            }
        }

        /// <summary>
        /// Returns null on an empty queue; logging happens outside the lock to keep it short.
        /// </summary>
        private string DequeueFile()
        {
            string result = null;
            lock (((ICollection)m_FileQueue).SyncRoot)
            {
                if (m_FileQueue.Count > 0)
                {
                    result = m_FileQueue.Dequeue();
                }
            }
            if (result != null)
            {
                m_Logger.DebugFormat("Dequeued file {0}", result);
            }
            return result;
        }

        /// <summary>
        /// Worker loop. A `continue` inside the inner try still runs its finally, so the delete
        /// logic applies to every path that reached the parsing step.
        /// </summary>
        private void ProcessQueue()
        {
            m_Logger.DebugFormat("Thread {0} started", Thread.CurrentThread.Name);
            while (!m_IsStopCalled)
            {
                string file = null;
                bool fileDeleted = false;
                string documentUrl = null;
                try
                {
                    // While the database is unreachable, paths stay queued and are re-checked
                    // every 2 seconds.
                    if (!m_ConnectionAvailable)
                    {
                        Thread.Sleep(2000);
                        continue;
                    }

                    file = DequeueFile();
                    if (file != null)
                    {
                        try
                        {
                            m_Logger.DebugFormat("Dequeued file {0} for processing", file);
                            // A path can be queued twice because the monitor reports files until
                            // they are deleted; once the first copy was processed and deleted, the
                            // second is skipped here.
                            if (!File.Exists(file))
                            {
                                m_Logger.DebugFormat("File {0} not found on disk, skipping the record", file);
                                continue;
                            }
                            
                            // FileShare.None gives this worker exclusive access. A null stream
                            // drops the path from the queue without deleting the file, so a later
                            // poll reports it again.
                            using (FileStream fileStream = FileUtils.WaitAndOpenFile(file, FileAccess.Read, FileShare.None, TimeSpan.FromSeconds(1)))
                            {
                                if (fileStream == null)
                                {
                                    continue;
                                }

                                // Set before parsing so the finally block removes the file even
                                // when parsing, filtering or routing throws. The using block
                                // closes the stream before that finally runs, which the exclusive
                                // share mode requires for the delete.
                                fileDeleted = true;
                                FileItem item = FastXmlParser.ExtractFileItem(fileStream);
                                item.XmlFileName = file;
                                documentUrl = item.Url;
                                var originalExtension = item.Extension;

                                //Apply filters to the File Item
                                FileFilterResult filterResult = m_FileFilterFactory.ApplyFilter(item);

                                // Deletions run before the processing decision, so rejected
                                // documents still have their previews removed.
                                DeletePreview(item, filterResult);

                                //Force document processing in case of DeleteOnlyPreview operation.
                                if ((filterResult.DeletePreviewAction & DeletePreviewAction.DeleteOnlyPreview) == DeletePreviewAction.DeleteOnlyPreview && !filterResult.ProcessDocument)
                                {
                                    // DeleteOnlyPreview overrides a rejection. For example,
                                    // ImportRulesFilter can exclude a document and then switch its
                                    // action to DeleteOnlyPreview because its preview database
                                    // changed; such a document is processed anyway.
                                    filterResult.ProcessDocument = true;
                                }

                                if (!filterResult.ProcessDocument)
                                {
                                    // Rejected documents log their reasons at Info and skip
                                    // routing and XML logging.
                                    m_Logger.Info(filterResult.Message.ToString().Trim());
                                    continue;
                                }

                                if (filterResult.Message.Length > 0)
                                    m_Logger.Debug(filterResult.Message.ToString().Trim());

                                if (originalExtension != item.Extension)
                                {
                                    m_Logger.DebugFormat("File extension was changed to '{0}' according to the MIME type '{1}'", item.Extension, item.MIMEType);
                                }

                                // Items without a URL or Data are discarded, yet their file is
                                // still deleted by the finally block.
                                if (item.Url != null && item.Data != null)
                                {
                                    m_OutputRouter.ProcessFile(item);
                                }
                                else
                                {
                                    m_Logger.InfoFormat("File {0} has invalid format: document URL ({1}) or Data is missing. File is discarded", file, item.Url);
                                }
                                
                                if (Settings.Default.LogInputXml)
                                {
                                    // Rewinds the stream because parsing has already consumed it.
                                    fileStream.Seek(0, SeekOrigin.Begin);
                                    m_Logger.InfoFormat("Original XML: {0}", new StreamReader(fileStream).ReadToEnd());
                                }
                            }
                        }
                        catch (Microsoft.Data.SqlClient.SqlException sqlEx)
                        {
                            // After a SQL error the connection is re-checked; if it is now down,
                            // the finally block keeps the file on disk so it can be picked up
                            // again.
                            m_Logger.Error(string.Format("Thread {0} captured SQL exception while processing file {1} containing document {2}", Thread.CurrentThread.Name, file, documentUrl), sqlEx);
                            CheckConnection();
                        }
                        finally
                        {
                            if (fileDeleted)
                            {
                                // The file stays on disk while the connection is flagged down, but
                                // the message below is logged either way.
                                if (m_ConnectionAvailable)
                                {
                                    File.Delete(file);
                                }
                                m_Logger.DebugFormat("File {0} containing document {1} was deleted", file, documentUrl ?? "[No URL]");
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(m_ThreadSleepTime);
                    }
                }
                catch (IOException ioex)
                {
                    // Also catches delete failures from the finally block; the loop continues with
                    // the next path.
                    m_Logger.Warn(string.Format("Thread {0} failed to open file {1}. File most likely in use", Thread.CurrentThread.Name, file), ioex);
                }
                catch (UnauthorizedAccessException accessEx)
                {
                    m_Logger.Fatal(string.Format("Thread {0}. Process is not authorized to delete source file or write to destination folder.\n Check permission on the folders specified in the config file", Thread.CurrentThread.Name), accessEx);
                }
                catch (Exception ex)
                {
                    m_Logger.Error(string.Format("Thread {0} captured exception while processing file {1} containing document {2}. Thread will continue processing files", Thread.CurrentThread.Name, file, documentUrl), ex);
                }
            }
            m_Logger.DebugFormat("Thread {0} finished", Thread.CurrentThread.Name);
        }
        
        private void DeletePreview(FileItem fileItem, FileFilterResult filterResult)
        {
            string deleteError = null;
            // Each test checks that all bits of one action are set, in this order: DeleteAll,
            // DeleteAllExceptReviews, DeleteOnlyPreview, MarkDeletedInChunk. Only the first match
            // runs, so when filters combine flags the earlier action wins.
            if ((filterResult.DeletePreviewAction & DeletePreviewAction.DeleteAll) == DeletePreviewAction.DeleteAll)
            {
                deleteError = m_DeletePreviewService.DeletePreviewByUrl(fileItem.Url, true, true);
            }
            else if ((filterResult.DeletePreviewAction & DeletePreviewAction.DeleteAllExceptReviews) == DeletePreviewAction.DeleteAllExceptReviews)
            {
                deleteError = m_DeletePreviewService.DeletePreviewByUrl(fileItem.Url, true, false);
            }
            else if ((filterResult.DeletePreviewAction & DeletePreviewAction.DeleteOnlyPreview) == DeletePreviewAction.DeleteOnlyPreview)
            {
                deleteError = m_DeletePreviewService.DeletePreviewFromPreviewCache(fileItem.Url);
            }
            else if ((filterResult.DeletePreviewAction & DeletePreviewAction.MarkDeletedInChunk) == DeletePreviewAction.MarkDeletedInChunk
                && m_DeletePreviewService.MarkPreviewsAsDeleted(fileItem.Url, fileItem.MD5Hash, out deleteError))
            {
                // Runs only when MarkPreviewsAsDeleted succeeded. With a limit of 100, the 100th
                // buffered URL triggers one batch removal of all 100 and clears the list; a limit
                // of 1 or less flushes on every URL. The lock serialises workers sharing the
                // buffer.
                lock (m_PreviewsMarkedForDeleteList)
                {
                    m_PreviewsMarkedForDeleteList.Add(fileItem.Url);
                    m_Logger.DebugFormat("Buffered for removal: {0} files", m_PreviewsMarkedForDeleteList.Count);
                    
                    if (m_PreviewsMarkedForDeleteList.Count >= m_PreviewMarkedForDeleteLimit)
                    {
                        deleteError = m_DeletePreviewService.DeletePreviewsFromPreviewCache(m_PreviewsMarkedForDeleteList);
                        m_PreviewsMarkedForDeleteList.Clear();
                        m_Logger.Debug("Buffered for removal list was cleaned up");
                    }
                }
            }

            // Empty or whitespace-only error texts are ignored.
            if (deleteError != null && deleteError.Trim() != string.Empty)
            {
                m_Logger.Warn(deleteError.Trim());
            }
        }

        /// <summary>
        /// Takes the parent of the local application-data folder and appends "LocalLow", e.g.
        /// "&lt;profile&gt;\AppData\Local" gives "&lt;profile&gt;\AppData\LocalLow". The
        /// replacement is case-sensitive, and a template without "%LocalLow%" is returned
        /// unchanged.
        /// </summary>
        private static string CalculateLocalLowFolder(string template)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string localParent = Path.GetDirectoryName(local);
            string locallow = Path.Combine(localParent, LocalLowRelativePath);
            return template.Replace("%LocalLow%", locallow);
        }
        #endregion
    }
}
