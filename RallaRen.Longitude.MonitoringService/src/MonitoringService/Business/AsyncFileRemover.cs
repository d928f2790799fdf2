using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using log4net;

namespace RallaRen.Longitude.MonitoringService.Business
{
    /// <summary>
    /// This class allows asynchronous files deletion from disk.
    /// 
    /// User can submit a file or directory to be deleted using Remove method.
    /// 
    /// The class will try to delete the file or the directory immidiately, if it fails
    /// the path is queued and a timer re-tries to delete it later.
    /// </summary>
    internal class AsyncFileRemover
    {
        /// <summary>
        /// Raised once for each path that was deleted, whether the delete was immediate or retried
        /// from the queue.
        /// </summary>
        public delegate void RemoveFileEventHandler(object sender, RemoveFileEventArgs args);

        private Timer m_DeleteFilesTimer;

        private readonly IFileSystem m_FileSystem;

        private readonly Queue<string> m_FilesToRemove = new Queue<string>();

        private readonly object m_DeletefilesTimerLock = new object();

        private readonly object m_CallbackSyncRoot = new object();

        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(AsyncFileRemover));

        /// <summary>
        /// Creates a new instance of AsyncFileRemover class
        /// </summary>
        /// <param name="period">The interval with which the service tries to delete files from the disk</param>
        /// <param name="fileSystem">File system accessor</param>
        public AsyncFileRemover(TimeSpan period, IFileSystem fileSystem)
        {
            m_FileSystem = fileSystem;
            m_DeleteFilesTimer = new Timer(period.TotalMilliseconds);
            // AutoReset is false so that a slow pass never overlaps the next one. The Elapsed
            // handler re-enables the timer only after the pass finishes.
            m_DeleteFilesTimer.AutoReset = false;
            m_DeleteFilesTimer.Elapsed += new ElapsedEventHandler(DeleteFilesTimer_Elapsed);
            m_DeleteFilesTimer.Enabled = true;
        }

        /// <summary>
        ///     Executes the requested file remove operation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteFilesTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Holding this lock while re-enabling the timer means Dispose cannot null the timer
            // between the null check and Enabled = true.
            lock (m_DeletefilesTimerLock)
            {
                try
                {
                    // Sync call
                    DeleteFilesCallback();
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Unhandled error inside file remover timer callback", ex);
                }

                // Renable the time after the syncronous call to the callback is done
                if (m_DeleteFilesTimer != null)
                {
                    m_DeleteFilesTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Drains the queue once. Paths that fail are collected and re-queued only after draining,
        /// so a failing path is tried at most once per pass.
        /// </summary>
        private void DeleteFilesCallback()
        {
            lock (m_CallbackSyncRoot)
            {
                try
                {
                    var notCompleted = new HashSet<string>();

                    string filepath = this.TryDequeueThreadSafe();
                    while (filepath != null)
                    {
                        // A path that no longer exists is dropped silently, without raising
                        // FileRemoved.
                        try
                        {
                            m_FileSystem.DeleteFileOrDirectory(filepath);
                            OnFileRemoved(new RemoveFileEventArgs(filepath));
                        }
                        catch (FileNotFoundException)
                        {
                            // File missing - nothing we can do
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // Directory missing - nothing we can do
                        }
                        catch (Exception ex)
                        {
                            m_Logger.Warn(
                                $"Cannot delete file {filepath}. The file will be deleted later.",
                                ex);

                            // Submit the offending file back to the queue to re-try on
                            // the next attempt.
                            if (!notCompleted.Contains(filepath))
                                notCompleted.Add(filepath);
                        }

                        filepath = this.TryDequeueThreadSafe();
                    }

                    // Push the files that didn't complete back into the queue for the next pass
                    foreach (var path in notCompleted)
                        this.EnqueueThreadSafe(path);

                }
                catch (Exception x)
                {
                    m_Logger.Error("Unexpected exception", x);
                }
            }
        }

        #region Events

        public event RemoveFileEventHandler FileRemoved;

        private void OnFileRemoved(RemoveFileEventArgs args)
        {
            // Handlers run on whichever thread did the delete: the caller of Remove, or the timer
            // thread.
            if (FileRemoved != null)
                FileRemoved(this, args);
        }

        #endregion

        /// <summary>
        ///     Submits the specified path to the asynchronous file or directory remover.
        /// </summary>
        /// <remarks>
        ///     The main logic of the <c>AsyncFileRemove</c> is to try to peform a file or directory delete
        ///     operation immediately and if it fails, submit the offending filename for a future deleting.
        /// </remarks>
        /// <param name="path">Path to the file or directory to be deleted</param>
        public void Remove(string path)
        {
            // The caller gets no error when the delete fails. The path is retried on later timer
            // passes with no limit on attempts.
            try
            {
                m_FileSystem.DeleteFileOrDirectory(path);
                OnFileRemoved(new RemoveFileEventArgs(path));
            }
            catch (Exception x)
            {
                m_Logger.Debug($"Cannot delete file {path} synchronously. Submitting file to the queue forn later deletion", x);
                EnqueueThreadSafe(path);
            }
        }

        private string TryDequeueThreadSafe()
        {
            lock (this.m_FilesToRemove)
            {
                if (this.m_FilesToRemove.Count > 0)
                    return this.m_FilesToRemove.Dequeue();
            }

            // Null means the queue is empty, so no queued path can be null.
            return null;
        }

        private void EnqueueThreadSafe(string path)
        {
            lock (this.m_FilesToRemove)
            {
                this.m_FilesToRemove.Enqueue(path);
            }
        }

        /// <summary>
        ///     Cancels timers on the <c>AsyncFileRemover</c> and subsequently stops the asynchronous file
        ///     removal operation.
        /// </summary>
        public void Dispose()
        {
            lock (m_DeletefilesTimerLock)
            {
                if (m_DeleteFilesTimer != null)
                {
                    m_DeleteFilesTimer.Enabled = false;
                    m_DeleteFilesTimer.Dispose();
                    m_DeleteFilesTimer = null;
                }
            }
        }
    }
}
