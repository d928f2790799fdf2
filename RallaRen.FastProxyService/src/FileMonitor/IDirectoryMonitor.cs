using System;
using System.IO;

namespace RallaRen.FastProxyService.FileMonitor
{
    /// <summary>
    /// Interface for a directory monitoring class that monitors directory changes.
    /// </summary>
    public interface IDirectoryMonitor
    {
        /// <summary>
        /// Gets the complete path of the directory being monitored
        /// </summary>
        string MonitoredDirectory { get; }

        /// <summary>
        /// Gets the time to wait between checks of the directory, as a TimeSpan instance
        /// </summary>
        TimeSpan ResfreshPeriod { get; }

        /// <summary>
        /// Raised when files are added to the directory.
        /// </summary>
        event EventHandler<DirectoryChangedEventArgs>? FilesAdded;

        /// <summary>
        /// Raised when an exception occurs when monitoring the directory for changes.
        /// </summary>
        event EventHandler<ErrorEventArgs>? Error;

        /// <summary>
        /// Begins monitoring the directory.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops monitoring the directory.
        /// </summary>
        void Stop();
    }
}
