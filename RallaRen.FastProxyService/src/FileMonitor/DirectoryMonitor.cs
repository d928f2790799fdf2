/*
 * Polls a directory for "*.in" files and raises FilesAdded with up to a configured number of their
 * paths whenever a poll finds any. Nothing is tracked between polls, so files still present are
 * reported again on each poll. Start creates a one-shot timer and polls at once; every poll
 * re-arms the timer in its finally block, so polls do not overlap and the period counts from the
 * end of the previous poll. Failures are raised through the Error event instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeProject;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RallaRen.FastProxyService.FileMonitor
{
    #region EventArgument

    public class DirectoryChangedEventArgs : EventArgs
    {
        public DirectoryChangedEventArgs(List<string> affectedFiles)
        {
            AffectedFiles = affectedFiles;
        }

        public List<string> AffectedFiles
        {
            get;
            private set;
        }
    }

    #endregion
        
    public class DirectoryMonitor : IDirectoryMonitor
    {
        #region Consts
        private const string FilesSearchPattern = "*.in";
        #endregion

        #region Constructors

        /// <summary>
        /// maximumFilesToSelect caps how many paths one poll reports and replaces the field's
        /// default of 10000.
        /// </summary>
        public DirectoryMonitor(string directory, TimeSpan refreshPeriod, int maximumFilesToSelect)
        {
            MonitoredDirectory = directory;
            ResfreshPeriod = refreshPeriod;
            m_MaximumFilesToSelect = maximumFilesToSelect;
        }

        #endregion

        #region IDirectoryMonitor implementation
        
        public event EventHandler<DirectoryChangedEventArgs> FilesAdded;
        public event EventHandler<ErrorEventArgs> Error;
        
        public string MonitoredDirectory { get; private set; }
        public TimeSpan ResfreshPeriod { get; private set; }

        public void Start()
        {
            // AutoReset is false and Enabled starts false; the timer is switched on only by
            // RefreshFileList's finally block, which makes each tick a single shot.
            m_RefreshTimer = new Timer(ResfreshPeriod.TotalMilliseconds) {Enabled = false, AutoReset = false};
            m_RefreshTimer.Elapsed += RefreshTimerElapsed;
            RefreshFileList();
        }

        /// <summary>
        /// The timer is nulled before the final poll so that poll's finally block does not re-arm
        /// it; that last poll can still raise FilesAdded.
        /// </summary>
        public void Stop()
        {
            if (m_RefreshTimer != null)
            {
                m_RefreshTimer.Enabled = false;
                m_RefreshTimer.Dispose();
                m_RefreshTimer = null;
            }
            RefreshFileList();
        }
        #endregion

        #region Private methods

        private void RefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            RefreshFileList();
        }

        private void RefreshFileList()
        {
            try
            {
                // At most m_MaximumFilesToSelect paths are taken from the enumeration; remaining
                // files wait for later polls.
                List<string> currentMonitoredFiles = new List<string>(FastDirectoryEnumerator.
                    EnumerateFiles(MonitoredDirectory, FilesSearchPattern).Take(m_MaximumFilesToSelect).Select(f => f.Path));
                // No event is raised when nothing was found or nobody subscribed.
                if (currentMonitoredFiles.Count > 0 && FilesAdded != null)
                {
                    FilesAdded(this, new DirectoryChangedEventArgs(currentMonitoredFiles));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from enumeration or from a FilesAdded handler both end up here, and
                // the timer is still re-armed afterwards.
                OnError(new ErrorEventArgs(ex));
            }
            finally
            {
                //enable the timer again
                if (m_RefreshTimer != null)
                {
                    m_RefreshTimer.Enabled = true;
                }
            }
        }

        private void OnError(ErrorEventArgs args)
        {
            if (Error != null)
            {
                Error(this, args);
            }
        }

        private readonly int m_MaximumFilesToSelect = 10000;
        private Timer m_RefreshTimer;

        #endregion
    }
}
