/*
 * Decides whether a given byte size of a set of directories exceeds a megabyte limit, and sums the
 * actual sizes of those directories through IFileSystem. A true result is remembered and returned
 * unchanged for up to CheckPeriodSecs seconds, while a false result is recomputed on every call. A
 * limit of 0 turns the check off and always returns false.
 */
using System;
using System.Linq;
using System.Threading;
using RallaRen.Longitude.LoggingUtils;
using log4net;

namespace RallaRen.Longitude.MonitoringService.Business
{
    public class DirectoryIsFullChecker : IDirectoryChecker
    {
        private const int CheckPeriodSecs = 60;

        private readonly string[] m_Directories;
        private readonly IFileSystem m_FileSystem;
        private readonly int m_LimitMb;

        private readonly TimerLogger m_TimerLogger;

        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(FileMonitor));
        /// <summary>
        /// Together with m_LastResult this caches a positive result; the date is set only when the
        /// limit is exceeded.
        /// </summary>
        private DateTime m_LastCheckDate = DateTime.MinValue;
        private bool m_LastResult;
        private static readonly object m_SyncRoot = new object();

        public DirectoryIsFullChecker(string[] directories, IFileSystem fileSystem, int limitMb, TimerLogger timerLogger)
        {
            m_Directories = directories;
            m_FileSystem = fileSystem;
            m_LimitMb = limitMb;
            m_TimerLogger = timerLogger;
        }

        /// <summary>
        /// Sums the folder sizes of all configured directories. The debug line lists every
        /// configured directory.
        /// </summary>
        public long GetCurrentDirectoriesUsedSize()
        {
            m_Logger.DebugFormat("Directories for calculation are {0}", string.Join(", ", m_Directories));
            // An empty directory array sums to 0.
            return m_Directories.Sum(directory => m_FileSystem.GetFolderSize(directory));
        }

        public bool CheckDirectory(long targetFolderSizeBytes)
        {
            //must be sync checker because we dont control the source folder size - which can result in 
            //adding more work to the copy/move folders while the  tmp folder is full.
            if (m_LimitMb == 0)
                return false;
            //Limit checking period to a minute
            if (m_LastResult)
            {
                // Within 60 seconds of the last over-limit result the passed size is ignored, so
                // the worker keeps waiting even if space was freed meanwhile.
                var checkingInterval = DateTime.Now - m_LastCheckDate;
                if (checkingInterval.TotalSeconds <= CheckPeriodSecs)
                {
                    return m_LastResult;
                }
            }

            // Integer division truncates to whole megabytes: 1,572,864,000 bytes gives 1500, over
            // a 1000 Mb limit, while one byte under 1001 Mb truncates to 1000 and is not over.
            var targetSizeMb = targetFolderSizeBytes/1024/1024;
            m_Logger.DebugFormat("Target directories size = {0}Mb", targetSizeMb);
            m_LastResult = targetSizeMb > m_LimitMb;
            if (m_LastResult)
            {
                m_Logger.DebugFormat("Thread {0} waits for SyncRoot lock in CheckDirectory", Thread.CurrentThread.ManagedThreadId);
                // Static lock shared by all instances, guarding only the write of the check date.
                lock (m_SyncRoot)
                {
                    m_Logger.DebugFormat("Thread {0} enters for SyncRoot lock in CheckDirectory", Thread.CurrentThread.ManagedThreadId);
                    m_LastCheckDate = DateTime.Now;
                }
                m_TimerLogger.Log($"The target folder size {targetSizeMb}Mb is over than maximum allowed disk space {m_LimitMb}Mb for the directories {string.Join(", ", m_Directories)} ");
            }
            return m_LastResult;
        }
    }
}
