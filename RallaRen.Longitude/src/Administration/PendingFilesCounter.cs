namespace RallaRen.Longitude.Administration
{
    using System;
    using System.IO;
    using System.Linq;
    using CodeProject;

    /// <summary>
    /// Created for testing purposes.
    /// </summary>
    public class PendingFilesCounter
    {
        private readonly string m_IncomingFolderPath;
        private readonly string m_TempFolderPath;

        /// <summary>
        /// Reads both folders from the current server settings, which must be loaded.
        /// </summary>
        public PendingFilesCounter()
            : this(ServerSettings.Current.ImportProcess.ImportSourceDirectory, ServerSettings.Current.ImportProcess.ImportTemporaryDirectory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PendingFilesCounter"/> class.
        /// </summary>
        /// <param name="incomingFolderPath">The incoming folder path.</param>
        /// <param name="tempFolderPath">The temp folder path.</param>
        public PendingFilesCounter(string incomingFolderPath, string tempFolderPath)
        {
            m_IncomingFolderPath = incomingFolderPath;
            m_TempFolderPath = tempFolderPath;
        }

        /// <summary>
        /// Gets the number of pending files.
        /// </summary>
        /// <returns>Number of files</returns>
        public virtual int GetNumberOfPendingFiles()
        {
            // The incoming folder counts every file; the temp folder counts distinct base names.
            int numberOfFilesInIncoming = GetNumberOfFiles(m_IncomingFolderPath);
            int numberOfFilesWaitingInTemp = GetNumberOfFilesWaiting(m_TempFolderPath);

            return numberOfFilesInIncoming + numberOfFilesWaitingInTemp;
        }

        /// <summary>
        /// Gets the number of files in a directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns></returns>
        private int GetNumberOfFiles(string directory)
        {
            // The full enumeration is walked just to get the count.
            var folder = FastDirectoryEnumerator.EnumerateFiles(directory);
            return folder.Count();
        }

        /// <summary>
        /// Gets the number of files waiting.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns></returns>
        private int GetNumberOfFilesWaiting(string directory)
        {
            // Counts files that share a base name as one. "a.doc" and "a.lmf" count as one waiting
            // file.
            return FastDirectoryEnumerator.EnumerateFiles(directory).Select(f => Path.GetFileNameWithoutExtension(f.Name)).Distinct().Count();
        }
    }
}
