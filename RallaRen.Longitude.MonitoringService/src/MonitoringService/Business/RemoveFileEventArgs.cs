using System;

namespace RallaRen.Longitude.MonitoringService.Business
{
    /// <summary>
    /// Represents file removal event arguments
    /// </summary>
    class RemoveFileEventArgs : EventArgs
    {
        /// <summary>
        /// Path is the deleted file or directory, as passed to the remover.
        /// </summary>
        public RemoveFileEventArgs(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Gets path of the removed file or directory
        /// </summary>
        public string Path { get; private set; }
    }
}
