/*
 * Scans session subdirectories of the transfer folders on a timer and hands their files to a pool
 * of CopyFilesWorker threads through one shared queue. Each tick first revisits the sessions it
 * already tracks, expiring or re-scanning them. It then lists and locks new subdirectories of one
 * transfer folder, moving to the next folder on the next tick. Per-session bookkeeping in
 * ProcessedDirectory records which files are queued and which are done, so a file is not queued
 * twice; worker events and file-remover events update that bookkeeping from other threads. A
 * second timer suspends or restores transfer folders by testing write access, and scanning pauses
 * while disk space is low or the queue is over its limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Longitude;
using System.IO;
using System.Threading;
using System.Diagnostics;
using RallaRen.Longitude.MonitoringService.Properties;
using System.Collections.Concurrent;

namespace RallaRen.Longitude.MonitoringService.Business
{
    /// <summary>
    /// File monitor that monitors specified directories and sends monitored directories modifications to the processor
    /// </summary>
    class FileMonitor
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(FileMonitor));

        /// <summary>
        /// Convenience overload: V3 copying is turned off by passing an empty V3 directory and no
        /// exclusion list, the queue limit comes from the application settings, and the incoming
        /// folder size passed on is 0.
        /// </summary>
        public FileMonitor(string[] transferFolders, string targetDirectory, TimeSpan sessionLifetime, int maxSessionDocAmount, int minDiskFreeSpace, TimeSpan period, TimeSpan accessCheckPeriod, IFileSystem fileSystem, int workerThreads, string tempFolder, int percentFreeSpaceCheck, int spaceUnAvailableWaitSecs)
            : this(transferFolders, targetDirectory, string.Empty, null, sessionLifetime, maxSessionDocAmount, minDiskFreeSpace, period, accessCheckPeriod, fileSystem, workerThreads, RallaRen.Longitude.MonitoringService.Properties.Settings.Default.MaxQueueSize, 0, tempFolder, spaceUnAvailableWaitSecs, percentFreeSpaceCheck)
        {

        }

        public FileMonitor(string[] transferFolders, string targetDirectory, string targetDirectoryV3, string[] fileTypeToExcludeV3,  TimeSpan sessionLifetime, int maxSessionDocAmount, int minDiskFreeSpace, TimeSpan period, TimeSpan accessCheckPeriod, IFileSystem fileSystem, int workerThreads, int maxQueueSize, int incomingFolderSize, string tempFolder, int spaceUnAvailableWaitSecs, int percentFreeSpaceCheck)
        {
            // Both checks use IFileSystem.CheckDirectoryAccess, which creates and deletes a test
            // file, so construction fails with ArgumentException instead of starting workers
            // against a folder it cannot write.
            if (!fileSystem.CheckDirectoryAccess(targetDirectory))
            {
                throw new ArgumentException("Cannot create and/or write to the specified directory", "targetDirectory");
            }

            // Any single unwritable transfer folder rejects the whole set here; a folder that
            // becomes unreachable later is handled by suspension in CheckAccessCallback instead.
            if (transferFolders.Any(transferFolder => !fileSystem.CheckDirectoryAccess(transferFolder)))
            {
                throw new ArgumentException("Cannot create and/or write to one of the directories specified", "transferFolders");
            }

            m_TransferFolders = transferFolders;
            m_TargetDirectory = targetDirectory;
            m_TargetDirectoryV3 = targetDirectoryV3;
            m_FileTypeToExcludeV3 = fileTypeToExcludeV3;
            m_SessionLifetime = sessionLifetime;
            m_MaxSessionDocAmount = maxSessionDocAmount;
            m_MinDiskFreeSpace = minDiskFreeSpace;

            // The remover reports each deleted path back through FileRemoved, whose handler clears
            // that path from its session's queued set.
            m_FileRemover = new AsyncFileRemover(period, fileSystem);
            m_FileRemover.FileRemoved += m_FileRemover_FileRemoved;

            m_FileSystem = fileSystem;

            m_MaxQueueSize = maxQueueSize;
            m_IncomingFolderSizeMb = incomingFolderSize;
            m_TempFolder = tempFolder;
            m_PercentFreeSpaceCheck = percentFreeSpaceCheck;
            m_SpaceUnAvailableWaitSecs = spaceUnAvailableWaitSecs;

            // This logger is handed to the directory checker below and is not used elsewhere in
            // this class.
            m_NoAvailableSpaceLogger = new RallaRen.Longitude.LoggingUtils.TimerLogger(60, log4net.Core.Level.Info);
            // One checker covers both the target and temp folders and is shared by every worker,
            // so all workers get the same full or not-full answer.
            m_CheckTargetDirectoryIsFull = new DirectoryIsFullChecker(new string[] { m_TargetDirectory, m_TempFolder }, m_FileSystem, m_IncomingFolderSizeMb, m_NoAvailableSpaceLogger);

            // Every worker gets the same m_FilesToCopy instance, which its field initializer has
            // created before this body runs. The workers compete for items under the queue's
            // SyncRoot and start polling it here, before either timer is enabled.
            m_CopyWorkers = new CopyFilesWorker[workerThreads];
            for (int i = 0; i < workerThreads; i++)
            {
                m_CopyWorkers[i] = new CopyFilesWorker(m_FilesToCopy, m_TargetDirectory, m_TargetDirectoryV3, m_FileTypeToExcludeV3, m_FileSystem, m_CheckTargetDirectoryIsFull, m_IncomingFolderSizeMb, m_PercentFreeSpaceCheck, m_SpaceUnAvailableWaitSecs);
                // CopyFileFinished is raised on the worker's own thread, which is why its handler
                // takes the pending-directory lock.
                m_CopyWorkers[i].CopyFileFinished += FileMonitor_CopyFileFinished;
                m_CopyWorkers[i].Start();
            }
            // AutoReset is false and the handler re-enables the timer only after its callback, so
            // ticks never overlap and the period runs from the end of one run to the start of the
            // next. Example: a 10 s period and a 4 s scan start a scan every 14 s.
            m_ProcessFilesTimer = new System.Timers.Timer(period.TotalMilliseconds) { AutoReset = false };
            m_ProcessFilesTimer.Elapsed += ProcessFilesTimer_Elapsed;
            m_ProcessFilesTimer.Enabled = true;

            // Uses the same one-shot re-arming as the process timer, on its own period.
            m_AccessCheckTimer = new System.Timers.Timer(accessCheckPeriod.TotalMilliseconds) { AutoReset = false };
            m_AccessCheckTimer.Elapsed += AccessCheckTimer_Elapsed;
            m_AccessCheckTimer.Enabled = true;

            m_LowDiskSpaceLogger = new RallaRen.Longitude.LoggingUtils.TimerLogger(5, log4net.Core.Level.Error);
        }

        /// <summary>
        /// Handles timer elapsed event for an inaccessible directory check
        /// </summary>
        private void AccessCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            m_Logger.DebugFormat("Thread {0} waits for AccessCheckTimerLock lock in AccessCheckTimer_Elapsed", Thread.CurrentThread.ManagedThreadId);
            lock (m_AccessCheckTimerLock)
            {
                m_Logger.DebugFormat("Thread {0} enters for AccessCheckTimerLock lock section in AccessCheckTimer_Elapsed", Thread.CurrentThread.ManagedThreadId);
                try
                {
                    // CheckAccessCallback takes m_CallbackSyncRoot, so an access check waits for a
                    // running processing tick, and a processing tick waits for a running access
                    // check.
                    CheckAccessCallback();
                }
                catch (Exception exc)
                {
                    m_Logger.Error("Unhandled error inside Access timer callback", exc);
                }
                // Once Stop has set m_Stop, the timer is left disabled and this run is the last.
                if (m_AccessCheckTimer != null && !m_Stop)
                {
                    m_AccessCheckTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Handles timer elapsed event for a process tick element
        /// </summary>
        private void ProcessFilesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            m_Logger.DebugFormat("Thread {0} waits for ProcessFilesTimerLock lock in ProcessFilesTimer_Elapsed", Thread.CurrentThread.ManagedThreadId);
            lock (m_ProcessFilesTimerLock)
            {
                m_Logger.DebugFormat("Thread {0} enters for ProcessFilesTimerLock lock section in ProcessFilesTimer_Elapsed", Thread.CurrentThread.ManagedThreadId);
                try
                {
                    // Exceptions are logged and swallowed so the timer below is still re-armed; an
                    // escaping exception would skip the re-arm and end all further ticks.
                    ProcessTransferFolderCallback();
                }
                catch (Exception exc)
                {                    
                    m_Logger.Error("Unhandled error inside process timer callback", exc);
                }
                if (m_ProcessFilesTimer != null && !m_Stop)
                {
                    m_ProcessFilesTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Runs when AsyncFileRemover reports a deletion. Here the pending-directory lock is taken
        /// before the session's QueuedFilesSyncRoot, as in FileMonitor_CopyFileFinished and
        /// ProcessPendingDirectory; new code that takes both must keep that order.
        /// </summary>
        void m_FileRemover_FileRemoved(object sender, RemoveFileEventArgs e)
        {            
            // For a file, the parent directory is the session key used below; a path with no
            // parent is ignored.
            var directory = Path.GetDirectoryName(e.Path);
            if (!string.IsNullOrEmpty(directory))
            {
                m_Logger.DebugFormat("Thread {0} waits for PendingDirectoriesToProcessedFilesLock lock in m_FileRemover_FileRemoved", Thread.CurrentThread.ManagedThreadId);
                lock (m_PendingDirectoriesToProcessedFilesLock)
                {
                    m_Logger.DebugFormat("Thread {0} enters for PendingDirectoriesToProcessedFilesLock lock section in m_FileRemover_FileRemoved", Thread.CurrentThread.ManagedThreadId);
                    if (m_PendingDirectoriesToProcessedFiles.ContainsKey(directory))
                    {
                        m_Logger.DebugFormat("Thread {0} waits for QueuedFilesSyncRoot lock with holding PendingDirectoriesToProcessedFilesLock in m_FileRemover_FileRemoved", Thread.CurrentThread.ManagedThreadId);
                        lock (m_PendingDirectoriesToProcessedFiles[directory].QueuedFilesSyncRoot)
                        {
                            m_Logger.DebugFormat("Thread {0} enters for QueuedFilesSyncRoot lock with holding PendingDirectoriesToProcessedFilesLock section in m_FileRemover_FileRemoved", Thread.CurrentThread.ManagedThreadId);
                            if (m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Contains(e.Path))
                            {
                                m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Remove(e.Path);
                            }
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Raised on a worker thread for every outcome. Only a copied source is scheduled for
        /// removal and marked processed. A failed one is no longer queued, so a later tick queues
        /// it again; a SourceLocked one is still in the worker's queue and is reported again.
        /// </summary>
        void FileMonitor_CopyFileFinished(object sender, CopyEventArgs e)
        {
            if (e.Status == CopyStatus.SourceLocked)
            {
                return;
            }
            if (e.Status == CopyStatus.Succeeded)
            {
                m_FileRemover.Remove(e.Source);
            }
            var directory = Path.GetDirectoryName(e.Source);

            if (!string.IsNullOrEmpty(directory))
            {
                m_Logger.DebugFormat("Thread {0} waits for PendingDirectoriesToProcessedFilesLock lock in FileMonitor_CopyFileFinished", Thread.CurrentThread.ManagedThreadId);
                lock (m_PendingDirectoriesToProcessedFilesLock)
                {
                    m_Logger.DebugFormat("Thread {0} enters for PendingDirectoriesToProcessedFilesLock lock section in FileMonitor_CopyFileFinished", Thread.CurrentThread.ManagedThreadId);
                    // If the session was dropped in the meantime, for example after expiry or on
                    // reaching the session cap, a fresh entry with a new StartTime is created, so
                    // a late event reopens tracking for that directory.
                    if (!m_PendingDirectoriesToProcessedFiles.ContainsKey(directory))
                    {
                        m_PendingDirectoriesToProcessedFiles.Add(directory, new ProcessedDirectory());
                    }
                    if (e.Status == CopyStatus.Succeeded)
                    {
                        // ProcessedFiles grows only on success, and ProcessPendingDirectory
                        // compares its count with m_MaxSessionDocAmount.
                        m_PendingDirectoriesToProcessedFiles[directory].ProcessedFiles.Add(e.Source);
                    }
                    else
                    {
                        lock (m_PendingDirectoriesToProcessedFiles[directory].QueuedFilesSyncRoot)
                        {
                            // Any other status (the workers raise Failed) frees the file for the
                            // next scan, because ProcessPendingDirectory skips only files that are
                            // queued or processed.
                            m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Remove(e.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Main processing routine for source directory monitoring - each tick this routine will be called in synchronized way
        /// </summary>
        private void ProcessTransferFolderCallback()
        {
            // We use synchronization object because it is possible that callback for the previous tick was started later
            m_Logger.DebugFormat("Thread {0} waits for CallbackSyncRoot lock in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
            // m_CallbackSyncRoot also serialises this method with CheckAccessCallback, which
            // guards m_SuspendedTransferFolders and m_CurrentTransferFolderIndex.
            lock (m_CallbackSyncRoot)
            {
                m_Logger.DebugFormat("Thread {0} entered CallbackSyncRoot lock section in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                try
                {
                    // The keys are copied into a list because entries are removed from the
                    // dictionary during this loop.
                    foreach (var directory in new List<string>(m_PendingDirectoriesToProcessedFiles.Keys))
                    {

                        // A session expires only when none of its files is still queued and
                        // m_SessionLifetime has passed since its ProcessedDirectory was created.
                        // Example: with a 30 min lifetime, an entry created at 10:00 whose last
                        // queued file finished at 10:20 is dropped by the first tick after 10:30.
                        if (m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Count == 0 && DateTime.Now - m_PendingDirectoriesToProcessedFiles[directory].StartTime > m_SessionLifetime)
                        {
                            // at this point we must stop queued copy operations - they can be performed concurrently
                            m_Logger.DebugFormat("Thread {0} waits for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                            lock (m_PendingDirectoriesToProcessedFilesLock)
                            {
                                m_Logger.DebugFormat("Thread {0} enters for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock section in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                                if (m_PendingDirectoriesToProcessedFiles.ContainsKey(directory))
                                {
                                    m_PendingDirectoriesToProcessedFiles.Remove(directory);
                                }

                                m_Logger.InfoFormat("Deleting session folder {0} because it's been processed over configured time limit in ProcessTransferFolderCallback", directory);
                                // Files are listed only for the log; the deletion itself is the
                                // single Remove call on the directory, carried out by
                                // AsyncFileRemover.
                                foreach (var file in m_FileSystem.GetFiles(directory))
                                {
                                    m_Logger.InfoFormat("Deleting file {0} because session folder is been processed over configured time limit in ProcessTransferFolderCallback", file);
                                }
                                m_FileRemover.Remove(directory);
                                continue;
                            }
                        }

                        // A stop, low disk space or a full queue ends the whole tick; the finally
                        // block still advances the transfer folder index.
                        if (StopProcessing())
                        {
                            m_Logger.DebugFormat("Processing was stopped  1. Process all pending directories.");
                            return;
                        }

                        // do not process folders with currently suspended transfer folder (it will be re re-added when associated transfer folder is accessible again)
                        if (!m_SuspendedTransferFolders.Contains(Path.GetDirectoryName(directory)))
                        {
                            // Session directories sit directly under a transfer folder, so their
                            // parent path is what gets compared with the suspended list.
                            m_Logger.DebugFormat("Thread {0} waits for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                            lock (m_PendingDirectoriesToProcessedFilesLock)
                            {
                                m_Logger.DebugFormat("Thread {0} enters for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock section in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                                ProcessPendingDirectory(directory);
                            }
                        }
                    }

                    // Only one transfer folder is scanned for new sessions per tick. Example: with
                    // three folders, successive ticks scan indexes 0, 1, 2, 0 and so on.
                    if (!m_SuspendedTransferFolders.Contains(m_TransferFolders[m_CurrentTransferFolderIndex]))
                    {
                        // The subdirectory names are sorted so that sessions are visited in name
                        // order.
                        var transferFolderSubdirs = new List<string>(m_FileSystem.GetSubdirectories(m_TransferFolders[m_CurrentTransferFolderIndex]));
                        // sort the incoming folders
                        transferFolderSubdirs.Sort();
                        foreach (var directory in transferFolderSubdirs)
                        {
                            if (StopProcessing())
                            {
                                m_Logger.DebugFormat("Processing was stopped  2. Select new directory.");
                                break;
                            }

                            // Only directories whose Lock file this machine creates or already
                            // owns are taken, so another machine polling the same share skips
                            // them. Sessions that are already tracked pass again because the lock
                            // file names this machine.
                            if (m_FileSystem.TryAcquireDirectoryLock(directory))
                            {
                                m_Logger.DebugFormat("Thread {0} waits for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                                lock (m_PendingDirectoriesToProcessedFilesLock)
                                {
                                    m_Logger.DebugFormat("Thread {0} enters for PendingDirectoriesToProcessedFilesLock lock holding CallbackSyncRoot lock section in ProcessTransferFolderCallback", Thread.CurrentThread.ManagedThreadId);
                                    // A new entry starts its session lifetime now; an existing
                                    // entry keeps its StartTime.
                                    if (!m_PendingDirectoriesToProcessedFiles.ContainsKey(directory))
                                    {
                                        m_PendingDirectoriesToProcessedFiles.Add(directory, new ProcessedDirectory());
                                    }

                                    ProcessPendingDirectory(directory);
                                }
                            }                                                       
                        }

                    }
                }
                catch (Exception e)
                {
                    m_Logger.Error("Unexpected exception", e);
                }
                finally
                {
                    // Runs on every exit path, including the early return and exceptions, so one
                    // failing folder does not stall the rotation.
                    if (++m_CurrentTransferFolderIndex == m_TransferFolders.Length)
                    {
                        m_CurrentTransferFolderIndex = 0;
                    }
                }
                
            }
        }

        /// <summary>
        /// A true result stops scanning: a stop was requested, free space is below
        /// m_MinDiskFreeSpace, or the copy queue is over m_MaxQueueSize. It is checked before each
        /// directory and before each file.
        /// </summary>
        private bool StopProcessing()
        {
            return m_Stop || !HasDiskFreeSpace() || !HasQueueSpace();
        }


        /// <summary>
        /// Check whether transfer folders can be accessed, to remove the delay between folder re-additions we isolated it from the main process        
        /// </summary>
        private void CheckAccessCallback()
        {
            m_Logger.DebugFormat("Thread {0} waits for CallbackSyncRoot lock in CheckAccessCallback", Thread.CurrentThread.ManagedThreadId);
            lock (m_CallbackSyncRoot)
            {
                m_Logger.DebugFormat("Thread {0} entered for CallbackSyncRoot lock lock in CheckAccessCallback", Thread.CurrentThread.ManagedThreadId);
                // A folder joins the suspended list when its access test fails and leaves it on
                // the first test that succeeds. The loss is logged once as Error, and each failed
                // retry is logged as a Warn.
                foreach (var transferFolder in m_TransferFolders)
                {
                    if (m_FileSystem.CheckDirectoryAccess(transferFolder))
                    {
                        if (m_SuspendedTransferFolders.Contains(transferFolder))
                        {
                            m_SuspendedTransferFolders.Remove(transferFolder);
                            m_Logger.InfoFormat("Connection to transfer folder {0} re-established", transferFolder);
                        }
                        else
                        {
                            m_Logger.DebugFormat("Access to {0} granted", transferFolder);
                        }                        
                    }
                    else
                    {
                        if (m_SuspendedTransferFolders.Contains(transferFolder))
                        {
                            m_Logger.WarnFormat("Could not reconnect to {0}: Access Denied", transferFolder);
                        }
                        else
                        {
                            m_SuspendedTransferFolders.Add(transferFolder);
                            m_Logger.ErrorFormat("Lost Connection to transfer folder {0}: Access Denied", transferFolder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called with m_CallbackSyncRoot and m_PendingDirectoriesToProcessedFilesLock held; the
        /// directory must already have an entry in m_PendingDirectoriesToProcessedFiles.
        /// </summary>
        private void ProcessPendingDirectory(string directory)
        {
            m_Logger.DebugFormat("ProcessPendingDirectory called for {0}", directory);
            List<string> directoryFiles;
            try
            {
                directoryFiles = m_FileSystem.GetFiles(directory);
            }
            catch (DirectoryNotFoundException e)
            {
                m_Logger.Error(string.Format("Cannot find directory \"{0}\". The directory will be removed from the list of pending directories.", directory), e);
                // A vanished session directory is dropped from tracking rather than retried on
                // every tick.
                if (m_PendingDirectoriesToProcessedFiles.ContainsKey(directory))
                {
                    m_PendingDirectoriesToProcessedFiles.Remove(directory);
                }

                return;
            }

            List<string> filesToCopy = new List<string>();
            foreach (var file in directoryFiles)
            {

                // Returning here enqueues none of the files gathered so far; they were never added
                // to QueuedFiles, so a later scan picks them up again.
                if (StopProcessing())
                {
                    m_Logger.DebugFormat("Processing was stopped ProcessPendingDirectory");
                    return;
                }

                // Each candidate costs an IsFileLocked call, which retries for about a second on a
                // file it cannot open exclusively, so a directory of busy files slows the whole
                // tick.
                if (!m_PendingDirectoriesToProcessedFiles[directory].ProcessedFiles.Contains(file) &&
                    !m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Contains(file) &&
                    !m_FileSystem.IsFileLocked(file)
                    )
                {
                    m_Logger.DebugFormat("File {0} is going to be processed", file);
                    filesToCopy.Add(file);
                }
            }

            m_Logger.DebugFormat("Thread {0} waits for QueuedFilesSyncRoot holding PendingDirectoriesToProcessedFilesLock lock and CallbackSyncRoot lock in ProcessPendingDirectory", Thread.CurrentThread.ManagedThreadId);
            // Files are marked as queued before they are enqueued, so a worker event for one of
            // them cannot arrive before its mark exists.
            lock (m_PendingDirectoriesToProcessedFiles[directory].QueuedFilesSyncRoot)
            {
                m_Logger.DebugFormat("Thread {0} enters for QueuedFilesSyncRoot holding PendingDirectoriesToProcessedFilesLock lock and CallbackSyncRoot lock section in ProcessPendingDirectory", Thread.CurrentThread.ManagedThreadId);
                foreach (var file in filesToCopy)
                {
                    m_PendingDirectoriesToProcessedFiles[directory].QueuedFiles.Add(file);
                }
            }

            var queue = m_FilesToCopy;
            m_Logger.DebugFormat("Thread {0} waits for SyncRoot holding PendingDirectoriesToProcessedFilesLock lock and CallbackSyncRoot lock in ProcessPendingDirectory", Thread.CurrentThread.ManagedThreadId);
            // Workers lock this same SyncRoot when they dequeue. HasQueueSpace was checked against
            // the count before this batch was added, so one large directory can push the queue
            // past m_MaxQueueSize.
            lock (((System.Collections.ICollection)queue).SyncRoot)
            {
                m_Logger.DebugFormat("Thread {0} enters for SyncRoot holding PendingDirectoriesToProcessedFilesLock lock and CallbackSyncRoot lock section in ProcessPendingDirectory", Thread.CurrentThread.ManagedThreadId);                
                foreach (var file in filesToCopy)
                {
                    m_FilesToCopy.Enqueue(file);
                }
            }

            // Reaching the session cap ends tracking and schedules the whole directory, with any
            // files still in it, for deletion. Example: with a cap of 100, the 100th successful
            // copy makes the next scan of that directory delete it.
            if (m_PendingDirectoriesToProcessedFiles.ContainsKey(directory) && m_PendingDirectoriesToProcessedFiles[directory].ProcessedFiles.Count >= m_MaxSessionDocAmount)
            {
                m_PendingDirectoriesToProcessedFiles.Remove(directory);
                m_Logger.InfoFormat("Deleting session folder {0} because number of files processed reached maximum session size {1}", directory, m_MaxSessionDocAmount);
                foreach (var file in m_FileSystem.GetFiles(directory))
                {
                    m_Logger.InfoFormat("Deleting file {0} because number of files processed in session folder reached maximum session size {1}", file, m_MaxSessionDocAmount);
                }
                m_FileRemover.Remove(directory);
            }
        }

        /// <summary>
        /// Returns whether the value in MB of available free disk space satisfies m_MinDiskFreeSpace
        /// </summary>
        private bool HasDiskFreeSpace()
        {
            // GetkDiskFreeSpace returns bytes, and dividing twice by 1024 gives whole megabytes.
            // Example: 5,368,709,120 bytes gives 5120 MB, which fails a minimum of 10240.
            var freeSpace = m_FileSystem.GetkDiskFreeSpace(m_TargetDirectory) / 1024 / 1024;
            if (freeSpace < m_MinDiskFreeSpace)
            {                
                m_Logger.DebugFormat("Available disk space {0}Mb is below minimum required disk space {1}Mb for directory {2}", freeSpace, m_MinDiskFreeSpace, m_TargetDirectory);                               
                // The debug line is written on every failed check; the same text also goes to
                // m_LowDiskSpaceLogger, which was created with Error level.
                m_LowDiskSpaceLogger.Log(string.Format("Available disk space {0}Mb is below minimum required disk space {1}Mb for directory {2}", freeSpace, m_MinDiskFreeSpace, m_TargetDirectory));

                return false;
            }
            return true;
        }

        private bool HasQueueSpace()
        {
            // The test is strictly greater than, so with a limit of 500, scanning stops only once
            // 501 items are queued.
            if (m_FilesToCopy.Count > m_MaxQueueSize)
            {
                m_Logger.DebugFormat("Current size of the queue {0} exceeds maximum allowed queue size {1}. Waiting until queue size reduced", m_FilesToCopy.Count, m_MaxQueueSize);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Halts timer re-arming and processing, and stops the copy workers, whose threads would otherwise keep the
        /// service's process alive.
        /// </summary>
        public void Stop()
        {
            // This only sets a flag: a timer callback that is already running finishes its current
            // step and is then not re-armed.
            m_Stop = true;
            foreach (var worker in m_CopyWorkers) worker.Stop();
        }


        private readonly string[] m_TransferFolders;
        private readonly string m_TargetDirectory;
        private readonly string m_TargetDirectoryV3;
        private readonly string[] m_FileTypeToExcludeV3;
        /// <summary>
        /// Held for a whole tick and for the whole access check, so it also guards
        /// m_SuspendedTransferFolders and m_CurrentTransferFolderIndex.
        /// </summary>
        private readonly object m_CallbackSyncRoot = new object();
        /// <summary>
        /// Tracked sessions, keyed by session directory path; timer, worker and remover threads
        /// write to it under m_PendingDirectoriesToProcessedFilesLock.
        /// </summary>
        private readonly Dictionary<string, ProcessedDirectory> m_PendingDirectoriesToProcessedFiles = new Dictionary<string, ProcessedDirectory>();
        private readonly object m_PendingDirectoriesToProcessedFilesLock = new object();
        private readonly object m_ProcessFilesTimerLock = new object();
        private readonly object m_AccessCheckTimerLock = new object();
        private readonly List<string> m_SuspendedTransferFolders = new List<string>();
        private readonly TimeSpan m_SessionLifetime;
        private readonly int m_MaxSessionDocAmount;
        private readonly AsyncFileRemover m_FileRemover;
        private readonly int m_MinDiskFreeSpace;        

        /// <summary>
        /// Index into m_TransferFolders of the folder to scan for new sessions on the next tick.
        /// </summary>
        private int m_CurrentTransferFolderIndex;
        private System.Timers.Timer m_ProcessFilesTimer;
        private System.Timers.Timer m_AccessCheckTimer;
        private readonly IFileSystem m_FileSystem;
        /// <summary>
        /// Shared with every CopyFilesWorker; the workers dequeue from it, and re-enqueue locked or
        /// disk-full items, under its ICollection.SyncRoot.
        /// </summary>
        private readonly Queue<string> m_FilesToCopy = new Queue<string>();
        private readonly CopyFilesWorker[] m_CopyWorkers;

        /// <summary>
        /// Set by Stop and read by both timer handlers and by StopProcessing; nothing here sets it
        /// back to false.
        /// </summary>
        private bool m_Stop;
        private readonly int m_MaxQueueSize;
        private readonly int m_IncomingFolderSizeMb;
        private readonly string m_TempFolder;
        private readonly RallaRen.Longitude.LoggingUtils.TimerLogger m_LowDiskSpaceLogger;
        private readonly RallaRen.Longitude.LoggingUtils.TimerLogger m_NoAvailableSpaceLogger;
        private readonly IDirectoryChecker m_CheckTargetDirectoryIsFull;
        private readonly int m_PercentFreeSpaceCheck;
        private readonly int m_SpaceUnAvailableWaitSecs;


    }

    /// <summary>
    /// Per-session state: full paths of files copied successfully, full paths currently in the copy
    /// queue, and the time tracking of the session began.
    /// </summary>
    class ProcessedDirectory
    {
        public ProcessedDirectory()
        {
            ProcessedFiles = new HashSet<string>();
            QueuedFiles = new HashSet<string>();
            // Uses local time, matching the DateTime.Now comparison in
            // ProcessTransferFolderCallback.
            StartTime = DateTime.Now;
        }

        public HashSet<string> ProcessedFiles { get; set; }
        public HashSet<string> QueuedFiles { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Guards QueuedFiles; where both locks are held, it is taken after
        /// m_PendingDirectoriesToProcessedFilesLock.
        /// </summary>
        public readonly object QueuedFilesSyncRoot = new object();
    }
}
