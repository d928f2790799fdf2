using System.IO;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// This class is used to provide operation on the local file system.
    /// Mainly this is a wrapper of System.IO.Directory class
    /// </summary>
    public class DirectoryManager : IDirectoryManager
    {
        /// <summary>
        /// Checks if the directory exists
        /// </summary>
        /// <param name="path">Folder path to check</param>
        /// <returns></returns>
        public bool Exists(string path)
        {
            // Returns false rather than throwing for a missing, invalid or inaccessible path.
            return Directory.Exists(path);
        }

        /// <summary>
        /// Create a directory
        /// </summary>
        /// <param name="path">Folder path to be created</param>
        public void CreateDirectory(string path)
        {
            // Creates any missing parent folders too and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(path);
        }
    }
}
