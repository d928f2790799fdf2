/*
 * Copies files taken from a shared queue into a target directory, and optionally also into a
 * second directory unless the file's extension is excluded. It raises CopyFileFinished with
 * Succeeded or Failed for each file it dequeues and copies. When a positive size limit is set, a
 * running byte tally of the incoming directories gates copying: the tally starts from a real
 * measurement, grows by each file's size before the copy, and is re-measured only once it passes a
 * percentage threshold. While the directory checker then reports the directories as over the
 * limit, the loop sleeps instead of dequeuing. Stop ends the loop by setting a flag that the loop
 * polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;

namespace RallaRen.Longitude.MonitoringService.Business
{
    internal class CopyFilesWorker
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(CopyFilesWorker));

        /// <summary>
        /// Shared with the code that fills it; reads here lock its ICollection.SyncRoot, so code
        /// adding to the queue has to lock the same object.
        /// </summary>
        private Queue<string> m_Files;
        private IFileSystem m_FileSystem;
        private readonly IDirectoryChecker m_DirectoryIsFullChecker;

        private readonly int m_IncomingFolderSizeMb;
        private bool m_Stop;

        private string m_TargetDirectory;
        private string m_TargetDirectoryV3;
        private HashSet<string> m_FileTypeToExcludeV3 = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Running estimate of the bytes in the incoming directories; being static, it is one tally
        /// for every worker in the process.
        /// </summary>
        private static long m_CurrentFolderSizesInBytes;
        private long m_MaxPercentUsageBytes;
        private readonly int m_SpaceUnAvailableWaitSecs;
        private readonly int m_PercentFreeSpaceCheck;

        private readonly object m_CurrentFolderSizesLock = new object();

        public CopyFilesWorker(
            Queue<string> files,
            string targetDirectory,
            string targetDirectoryV3,
            IEnumerable<string> fileTypeToExcludeV3,
            IFileSystem fileSystem,
            IDirectoryChecker directoryIsFullChecker,
            int limitMb,
            int percentFreeSpaceCheck,
            int spaceUnAvailableWaitSecs)
        {
            m_Files = files;
            m_FileSystem = fileSystem;
            m_DirectoryIsFullChecker = directoryIsFullChecker;
            m_TargetDirectory = targetDirectory;
            m_TargetDirectoryV3 = targetDirectoryV3;
            m_IncomingFolderSizeMb = limitMb;
            if (fileTypeToExcludeV3 != null)
            {
                m_FileTypeToExcludeV3 = new HashSet<string>(fileTypeToExcludeV3, StringComparer.InvariantCultureIgnoreCase);
            }
            // With a limit of 0 or less, size tracking is off, the directory scan is skipped and
            // the tally stays 0.
            m_CurrentFolderSizesInBytes = m_IncomingFolderSizeMb > 0 ? m_DirectoryIsFullChecker.GetCurrentDirectoriesUsedSize() : 0L;

            m_SpaceUnAvailableWaitSecs = spaceUnAvailableWaitSecs;
            m_PercentFreeSpaceCheck = percentFreeSpaceCheck;
            // Threshold for re-measuring, in bytes: with limitMb 1000 and percentFreeSpaceCheck 95
            // it is 1000 * 0.95 * 1024 * 1024 = 996,147,200.
            m_MaxPercentUsageBytes = (long)(m_IncomingFolderSizeMb * (m_PercentFreeSpaceCheck / 100.00) * 1024 * 1024);
        }

        public void Start()
        {
            // Each call starts a new foreground thread running the same loop over the same queue,
            // so two calls give two concurrent copiers.
            Thread t = new Thread((s) =>
            {
                WorkerCallback();
            });
            t.Start();
        }

        private void WorkerCallback()
        {
            m_Logger.DebugFormat("CopyFilesWorker thread {0} started", Thread.CurrentThread.ManagedThreadId);
            var watch = new Stopwatch();
            // The flag is read here, in the wait loop and after it, so a stopped worker exits
            // within about 200 ms while idle, after a space-wait sleep, or once the current copy
            // finishes.
            while (!m_Stop)
            {
                //Space Check
                if (m_IncomingFolderSizeMb > 0 && CheckPercentExceeded() && m_DirectoryIsFullChecker.CheckDirectory(m_CurrentFolderSizesInBytes))
                {
                    // CheckDirectory is reached only when the limit is positive and
                    // CheckPercentExceeded, after a fresh measurement, is still over the
                    // threshold; the worker then sleeps, e.g. 10 * 1000 ms, and repeats the check
                    // without touching the queue.
                    Thread.Sleep(m_SpaceUnAvailableWaitSecs * 1000);
                    continue;
                }

                // Take the file to be processed
                string filename = TryDequeueFile();

                // Wait for the queue to fill up
                while (!m_Stop && (filename == null))
                {
                    // Polls an empty queue every 200 ms instead of blocking, so a Stop request is
                    // noticed while idle.
                    Thread.Sleep(200);
                    filename = TryDequeueFile();
                }

                if (m_Stop)
                {
                    // Re-tests the loop condition, which is now false, so the thread ends.
                    continue;
                }

                // Do the copy...
                string newfile = Path.Combine(m_TargetDirectory, Path.GetFileName(filename));

                try
                {
                    watch.Reset();
                    watch.Start();
                    if (m_IncomingFolderSizeMb > 0)
                    {
                        m_Logger.DebugFormat("Thread {0} waits for CurrentFolderSizesLock lock in WorkerCallback", Thread.CurrentThread.ManagedThreadId);
                        lock (m_CurrentFolderSizesLock)
                        {
                            m_Logger.DebugFormat("Thread {0} enters for CurrentFolderSizesLock lock section in WorkerCallback", Thread.CurrentThread.ManagedThreadId);
                            // The size is added before the copy, so the file counts toward the
                            // tally even if the copy then fails; the tally is only replaced by a
                            // real measurement in CheckPercentExceeded, never decreased here.
                            var fileSize = new FileInfo(filename).Length;
                            m_CurrentFolderSizesInBytes += fileSize;
                        }
                    }

                    m_FileSystem.CopyFile(filename, newfile);
                    watch.Stop();
                    m_Logger.InfoFormat("File {0} copied to {1} in {2}ms", filename, newfile, watch.Elapsed.TotalMilliseconds);

                    // Path.GetExtension keeps the leading dot, e.g. "report.PDF" gives ".PDF",
                    // which matches an excluded ".pdf" because the set ignores case; an empty
                    // second directory skips this copy.
                    if (!string.IsNullOrEmpty(m_TargetDirectoryV3) &&
                        !m_FileTypeToExcludeV3.Contains(Path.GetExtension(filename)))
                    {
                        var newfileV3 = Path.Combine(m_TargetDirectoryV3, Path.GetFileName(filename));
                        try
                        {
                            m_FileSystem.CopyFile(filename, newfileV3);
                            m_Logger.InfoFormat("File {0} copied to Longitude v3.7 incoming folder {1}", filename, newfileV3);
                        }
                        catch (Exception x)
                        {
                            // A failure of the second copy is only logged, so the event below
                            // still reports Succeeded for the main copy.
                            m_Logger.Error($"Error while copying file {filename} to Longitude v3.7 incoming folder", x);
                        }
                    }

                    // Raised on the worker thread, so handlers run to completion before the next
                    // file is dequeued.
                    OnCopyFileFinished(new CopyEventArgs(filename, newfile, CopyStatus.Succeeded));
                }
                catch (Exception ex)
                {
                    // Log the copy exceptions
                    m_Logger.Error($"Error while copying file {filename} to {newfile}. The file stays in its session folder and is queued again", ex);
                    OnCopyFileFinished(new CopyEventArgs(filename, newfile, CopyStatus.Failed));
                }
            }
        }

        /// <summary>
        /// Returns true only when both the tally and a fresh measurement exceed the threshold; e.g.
        /// a tally of 1,000,000,000 bytes over 996,147,200 triggers a scan, and a scanned
        /// 800,000,000 returns false and becomes the new tally.
        /// </summary>
        private bool CheckPercentExceeded()
        {
            m_Logger.DebugFormat("Thread {0} waits for CurrentFolderSizesLock lock in CheckPercentExceeded", Thread.CurrentThread.ManagedThreadId);
            lock (m_CurrentFolderSizesLock)
            {
                m_Logger.DebugFormat("Thread {0} enters for CurrentFolderSizesLock lock section in CheckPercentExceeded", Thread.CurrentThread.ManagedThreadId);
                if (m_CurrentFolderSizesInBytes > m_MaxPercentUsageBytes)
                {
                    m_Logger.DebugFormat("CheckPercentExceeded {0}Mb is above {1}% of configured incoming directory space {2} Mb ", m_CurrentFolderSizesInBytes / 1024 / 1024, m_PercentFreeSpaceCheck, m_MaxPercentUsageBytes / 1024 / 1024);
                    m_CurrentFolderSizesInBytes = m_DirectoryIsFullChecker.GetCurrentDirectoriesUsedSize();
                    m_Logger.DebugFormat("After calculating the real directory size of incoming directories is {0}Mb  ", m_CurrentFolderSizesInBytes / 1024 / 1024);
                    if (m_CurrentFolderSizesInBytes > m_MaxPercentUsageBytes)
                    {
                        m_Logger.InfoFormat("CheckPercentExceeded so actual calculation done {0}Mb is above {1}% of configured incoming directory space {2} Mb and actual size was {3} Mb ", m_CurrentFolderSizesInBytes / 1024 / 1024, m_PercentFreeSpaceCheck, m_MaxPercentUsageBytes / 1024 / 1024, m_CurrentFolderSizesInBytes / 1024 / 1024);
                        return true;
                    }
                }
            }
            return false;
        }

        public event CopyCompletedEventHandler CopyFileFinished;

        /// <summary>
        /// Runs handlers synchronously on the calling thread; with no subscribers nothing happens.
        /// </summary>
        private void OnCopyFileFinished(CopyEventArgs args)
        {
            if (CopyFileFinished != null)
                CopyFileFinished(this, args);
        }

        /// <summary>
        /// Returns null for an empty queue instead of letting Dequeue throw; the caller treats null
        /// as a reason to wait.
        /// </summary>
        private string TryDequeueFile()
        {
            m_Logger.DebugFormat("Thread {0} waits for SyncRoot lock in TryDequeueFile", Thread.CurrentThread.ManagedThreadId);
            lock (((ICollection)m_Files).SyncRoot)
            {
                m_Logger.DebugFormat("Thread {0} enters for SyncRoot lock section in TryDequeueFile", Thread.CurrentThread.ManagedThreadId);
                if (m_Files.Count > 0)
                {
                    return m_Files.Dequeue();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only sets the flag and returns at once; it does not wait for the thread to end.
        /// </summary>
        public void Stop()
        {
            m_Stop = true;
        }
    }
}
