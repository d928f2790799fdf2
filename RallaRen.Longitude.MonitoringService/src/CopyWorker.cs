using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using RallaRen.Longitude.MonitoringService.Business;
using RallaRen.Longitude.MonitoringService.Properties;

namespace RallaRen.Longitude
{
    /// <summary>
    /// Raised on worker threads.
    /// </summary>
    public delegate void CopyCompletedEventHandler(object sender, CopyEventArgs e);

    /// <summary>
    /// Represents copy status
    /// </summary>
    public enum CopyStatus
    {
        Succeeded = 1,
        SourceDenied,
        SourceNotFound,
        TargetDenied,
        TargetOverriden,
        Failed,
        SourceLocked,
        NoNetwork,
        TargetDiskFull
    }

    /// <summary>
    /// A worker class that copies queued files to the target directory.
    /// Creates its own thread and processes the queue in its own thread context.
    /// </summary>
    class CopyFilesWorker
    {
        private readonly Queue<string> m_TaskQueue;
        private readonly string m_TargetDirectory;
        private readonly string m_TargetDirectoryV3;
        private readonly string[] m_FileTypeToExcludeV3;
        private readonly IFileSystem m_FileSystem;
        private bool m_WorkerStarted = false;
        private Thread m_WorkerThread;
        private Object m_LockWorkerThread = new Object();
        private readonly IDirectoryChecker m_CheckTargetDirectoryIsFull;
        private readonly int m_IncomingFolderSizeMb;
        private readonly int m_PercentFreeSpaceCheck;
        private readonly int m_SpaceUnAvailableWaitSecs;


        // this event is used to notify main thread about copy progress, object that is passed is immutable
        public event CopyCompletedEventHandler CopyFileFinished;

        /// <summary>
        /// Initializes instance of CopyFilesWorker
        /// </summary>
        /// <param name="taskQueue">Synchronized queue</param>
        /// <param name="targetDirectory">Target directory to which files are copied</param>
        /// <param name="targetDirectoryV3">Target directory for V3 search hot folder copy</param>
        /// <param name="fileTypeToExcludeV3">File types to exclude for V3 Search service copy</param>
        /// <param name="fileSystem">Instance of file manipulation wrapper</param>
        /// <param name="checkTargetDirectoryIsFull">Instance of a IDirectoryChecker tht is GetCurrentDirectoriesUsedSize and CheckDirectory(currentFolderSizes).</param>
        /// <param name="incomingFolderSizeMb">Configured max size of the local incoming folders.</param>
        /// <param name="spaceUnAvailableWaitSecs">Configeration file value and units</param>
        /// <param name="percentFreeSpaceCheck">Configeration file value</param>
        public CopyFilesWorker(Queue<string> taskQueue, string targetDirectory, string targetDirectoryV3, string[] fileTypeToExcludeV3, 
                               IFileSystem fileSystem, IDirectoryChecker checkTargetDirectoryIsFull, int incomingFolderSizeMb, 
                               int percentFreeSpaceCheck, int spaceUnAvailableWaitSecs)
        {
            m_FileSystem = fileSystem;
            m_TaskQueue = taskQueue;
            m_TargetDirectory = targetDirectory;
            m_TargetDirectoryV3 = targetDirectoryV3;
            m_FileTypeToExcludeV3 = fileTypeToExcludeV3;
            // A null exclusion list is logged as empty, but runCopy iterates m_FileTypeToExcludeV3
            // directly.
            m_Logger.DebugFormat("Initializing V3 Search files copy directory '{0}', file filter '{1}'", targetDirectoryV3, String.Join(" .", m_FileTypeToExcludeV3 ?? new string[0]) );

            m_CheckTargetDirectoryIsFull = checkTargetDirectoryIsFull;
            m_IncomingFolderSizeMb = incomingFolderSizeMb;
            m_PercentFreeSpaceCheck = percentFreeSpaceCheck;
            m_SpaceUnAvailableWaitSecs = spaceUnAvailableWaitSecs;

            // Remove the empty directory and file.
            if (m_TargetDirectoryV3 != null && m_TargetDirectoryV3.Length > 0)
            {
                var lockFile = Path.Combine(m_TargetDirectoryV3, "Lock");
                if (File.Exists(lockFile))
                {
                    File.Delete(lockFile);
                    m_Logger.DebugFormat("Deleted V3 lock file '{0}'", lockFile);
                }
                if (Directory.Exists(m_TargetDirectoryV3) && Directory.GetFiles(m_TargetDirectoryV3).Length <= 0)
                {
                    Directory.Delete(m_TargetDirectoryV3, true);
                    m_Logger.DebugFormat("Deleted empty V3 directory '{0}'", m_TargetDirectoryV3);
                }

            }

        } // CopyFilesWorker
        
        /// <summary>
        /// Starts background worker
        /// </summary>
        public void Start()
        {
            // The lock makes Start idempotent while the thread is alive.
            lock (m_LockWorkerThread)
            {
                if (m_WorkerThread != null && m_WorkerThread.IsAlive)
                {
                    return;
                }

                m_WorkerStarted = true;
                m_WorkerThread = new Thread(new ThreadStart(Run));
                m_WorkerThread.IsBackground = true;
                m_WorkerThread.Start();
            }
        } // Start

        /// <summary>
        /// Drains the shared queue until it is empty or the worker is stopped, then returns so Run
        /// can recheck space.
        /// </summary>
        private void runCopy()
        {
            try
            {
                 
                // there may be multiple worker instances, take them one-by-one - don't start if inner thread must exit
                while (m_WorkerStarted)
                {

                    string source;
                    lock (((System.Collections.ICollection)m_TaskQueue).SyncRoot)
                    {
                        if (m_TaskQueue.Count == 0)
                        {
                            break;
                        }
                        // The dequeue happens under the lock, so each path goes to exactly one
                        // worker.
                        source = m_TaskQueue.Dequeue();
                    }

                    string targetPath = Path.Combine(m_TargetDirectory, Path.GetFileName(source));
                    if (!m_FileSystem.IsFileLocked(source))
                    {
                        bool alreadyExists = false;
                        try
                        {
                            m_Logger.DebugFormat("Copying file '{0}' to '{1}'", source, targetPath);
                            m_FileSystem.MoveFile(source, targetPath);
                            m_Logger.DebugFormat("Copy complete: '{0}' to '{1}'", source, targetPath);
                        }
                        catch (System.IO.IOException e)
                        {
                            // indicates that the file already exists_, replace it by deleting the one that's there
                            if (e.HResult == -2147024816)
                            {
                                try
                                {
                                    m_Logger.DebugFormat("File Already Exists, File:'{0}', Target: '{1}', Message:{2}", source, targetPath, e.Message);
                                    // ensure file is not readonly
                                    alreadyExists = true;
                                    if ((File.GetAttributes(targetPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                    {
                                        File.SetAttributes(targetPath, FileAttributes.Archive);
                                    }
                                    m_FileSystem.DeleteFileOrDirectory(targetPath);

                                    m_Logger.DebugFormat("Copying file '{0}' to '{1}'", source, targetPath);
                                    m_FileSystem.MoveFile(source, targetPath);
                                    m_Logger.DebugFormat("Copy complete: '{0}' to '{1}'", source, targetPath);
                                }
                                catch (Exception exc)
                                {
                                    m_Logger.Error(String.Format("Error while copying file '{0}' to '{1}', overriding file exists {2}", source, targetPath, alreadyExists), exc);

                                    // allot of time to process file and send it to HRESULT = -2147024784 = ERROR_DISK_FULL, ensure we will try to copy file again by adding it to back of the queue 
                                    if (exc.HResult == -2147024784)
                                    {
                                        // file didn't complete copy, stick it back on queue
                                        lock (((System.Collections.ICollection)m_TaskQueue).SyncRoot)
                                        {
                                            m_TaskQueue.Enqueue(source);
                                        }
                                        m_Logger.InfoFormat("File queued again:'{0}'", source);

                                        // we need to log this to Error as this will in turns block the FileMonitor, which is needed to alert us to the problem
                                        m_Logger.ErrorFormat("Target Directory is Full:'{0}', Message:{1}", targetPath, exc.Message);

                                        // The setting is used as milliseconds here. For example,
                                        // with a value of 30000 the wait covers 30000 ms in 50 ms
                                        // steps, and each step also rechecks fullness.
                                        var waitTime = new TimeSpan(0, 0, 0, 0, m_SpaceUnAvailableWaitSecs);
                                        // continue logging for the duration 
                                        for (int waitForReset = (int)waitTime.TotalMilliseconds; waitForReset > 0; waitForReset -= 50)
                                        {
                                            Thread.Sleep(50 - (Convert.ToInt32(waitForReset) % 50));
                                            // Modulo the raw value, so this logs only at step
                                            // counts where the remaining time is a multiple of the
                                            // setting. A value of zero would divide by zero.
                                            if (waitForReset % m_SpaceUnAvailableWaitSecs == 0)
                                            {
                                                // continue logging
                                                m_Logger.InfoFormat("Target Directory is Full:'{0}', Message:{1}.", targetPath, exc.Message);
                                            }
                                            if (m_CheckTargetDirectoryIsFull.CheckDirectory(m_CheckTargetDirectoryIsFull.GetCurrentDirectoriesUsedSize()))
                                            {
                                                break;
                                            }
                                            else { continue; }
                                        }
                                        // Leaves runCopy after the wait. Run then waits until the
                                        // directory checker stops reporting full before resuming.
                                        break;
                                    }
                                    if (CopyFileFinished != null)
                                    {
                                        CopyFileFinished(this, new CopyEventArgs(source, targetPath, CopyStatus.Failed));
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                m_Logger.Error(String.Format("Error while copying file '{0}' to '{1}'", source, targetPath), e);
                                if (CopyFileFinished != null)
                                {
                                    CopyFileFinished(this, new CopyEventArgs(source, targetPath, CopyStatus.Failed));
                                }
                                continue;
                            }
                        }

                        // V3 Search process
                        // copy to third location, trim longitude exclude files to 
                        // Add logic based upon site setting.
                        if (m_TargetDirectoryV3 != null && m_TargetDirectoryV3.Length > 0)
                        {
                            int isSearchExcludeFile = source.LastIndexOf(".cfg");
                            bool containsFileTypes = false;

                            // if the file contains the filter text, we don't want to exclude it, so mark it zero length
                            foreach (string fileExtension in m_FileTypeToExcludeV3)
                            {
                                // Files whose name ends in any excluded extension are still copied
                                // but do not trigger the .cfg replacement.
                                containsFileTypes = containsFileTypes || source.EndsWith(fileExtension, StringComparison.CurrentCultureIgnoreCase);
                                if (containsFileTypes)
                                {
                                    break;
                                }
                            }

                            // For example, "doc.pdf" becomes
                            // "doc-exc-#from-content-monitor#-prop.v0.pdf" in the secondary
                            // target.
                            var fileName = Path.GetFileNameWithoutExtension(source) + "-exc-#from-content-monitor#-prop.v0" + Path.GetExtension(source);

                            if (isSearchExcludeFile != -1 && !containsFileTypes)
                            {
                                fileName = Path.GetFileNameWithoutExtension(source) + "-exc-#from-content-monitor#-prop.v0" + Path.GetExtension(source);

                                //Deleting the matching files in the target directory.
                                var files = m_FileSystem.GetFiles(m_TargetDirectoryV3);

                                foreach (var file in files)
                                {
                                    // if the filename is the same as the one we're looking  for, delete it as we're going to replace it 
                                    string check = Path.GetFileNameWithoutExtension(file);

                                    // Any existing secondary file with the same base name is
                                    // deleted so the new one replaces it.
                                    if (string.Equals(check, Path.GetFileNameWithoutExtension(fileName), StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        m_Logger.DebugFormat("Deleting V3 file '{0}'", file);
                                        m_FileSystem.DeleteFileOrDirectory(file);
                                    }

                                }
                                //Deleted matching files
                            }


                            targetPath = Path.Combine(m_TargetDirectoryV3, fileName);

                            //Added Logic to Wait till the file is copied to the local drive.
                            var locked = m_FileSystem.IsFileLocked(fileName);

                            while (locked)
                            {
                                Thread.Sleep(5);
                                locked = m_FileSystem.IsFileLocked(fileName);
                            }


                            try
                            {
                                // do not copy .cfg files they exist already.
                                if (isSearchExcludeFile == -1)
                                {
                                    m_FileSystem.CopyFile(source, targetPath);
                                    m_Logger.DebugFormat("CopIes file {0} to {1}", source, targetPath);
                                }
                            }
                            catch
                            {
                                m_Logger.ErrorFormat("Failed to Copy the file to {0}", targetPath);
                            }


                        } //end v3 copy

                        // Reached only after a successful move.
                        m_Logger.InfoFormat("Transferred file from {0} to {1}", source, targetPath);
                        if (CopyFileFinished != null)
                        {
                            CopyFileFinished(this, new CopyEventArgs(source, targetPath, CopyStatus.Succeeded));
                        }
                    }
                    else
                    {
                        // file didn't complete copy, stick it back on queue
                        lock (((System.Collections.ICollection)m_TaskQueue).SyncRoot)
                        {
                            // A locked source is requeued at the back, so other files are tried
                            // first.
                            m_TaskQueue.Enqueue(source);
                        }
                        m_Logger.InfoFormat("File still copying:'{0}'", source);
                        if (CopyFileFinished != null)
                        {
                            CopyFileFinished(this, new CopyEventArgs(source, targetPath, CopyStatus.SourceLocked));
                        }
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                m_Logger.InfoFormat("Thread Aborted {0}",ex.Message);
            }
            catch (Exception e)
            {
                m_Logger.Error("Fatal exception in copy worker", e);
            }
        } // runCopy

        /// <summary>
        /// Waits in 1-second steps while the checker reports full, then drains the queue. With an
        /// empty queue, runCopy returns at once and this loops without sleeping.
        /// </summary>
        private void Run()
        {
            try
            {
                while (m_WorkerStarted)
                {
                    // wait while we are full, to prevent a great more CPU usage
                    while (m_CheckTargetDirectoryIsFull.CheckDirectory(m_CheckTargetDirectoryIsFull.GetCurrentDirectoriesUsedSize()))
                    {
                        Thread.Sleep(1000);
                    }

                    runCopy();

                }
            }
            catch (Exception E)
            {
                m_Logger.Fatal("Copy worker thread terminated", E);
            }
        } // Run

        /// <summary>
        /// Stops working.
        /// </summary>
        public void Stop()
        {
            lock (m_LockWorkerThread)
            {
                // Takes effect at the next loop check. A thread in a sleep or wait continues until
                // it wakes.
                m_WorkerStarted = false;
            }
        } // Stop

        /// <summary>
        /// Aborts the worker's thread.
        /// This method will be called from the MAIN program's thread.
        /// At this moment the worker's thread may be sleeping or waiting for
        /// some other thread to finish.
        /// </summary>
        public void Abort()
        {
            Stop();

            try
            {
                // Thread.Abort raises ThreadAbortException in the worker. runCopy catches it and
                // logs it.
                m_WorkerThread.Abort();
            }
            catch (Exception E)
            {
                m_Logger.Fatal("Cannot abort thread. Will try again.", E);
            }
        } // Abort


        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(CopyFilesWorker));

    } // CopyFilesWorker

    /// <summary>
    /// Represents copy event arguments
    /// </summary>
    public class CopyEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes instance of CopyEventArgs
        /// </summary>
        /// <param name="source">source file name</param>
        /// <param name="target">target file name</param>
        /// <param name="status">status of the copy operation</param>
        public CopyEventArgs(string source, string target, CopyStatus status)
        {
            this.Source = source;
            this.Target = target;
            this.Status = status;
        }
        /// <summary>
        /// Gets source of the copy operation
        /// </summary>
        public string Source { get; private set; }
        /// <summary>
        /// Gets target of the copy operation
        /// </summary>
        public string Target { get; private set; }
        /// <summary>
        /// Gets status of the copy operation
        /// </summary>
        public CopyStatus Status { get; private set; }
    }

}
