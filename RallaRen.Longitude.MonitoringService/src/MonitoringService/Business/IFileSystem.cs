using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Longitude.MonitoringService.Business
{
    /// <summary>
    /// Defines get Used Directories Size
    /// </summary>
    public interface IDirectoryChecker
    {
        /// <summary>
        /// True means the monitored directories are full. Workers pause on true.
        /// </summary>
        bool CheckDirectory(long currentFolderSizes);
        /// <summary>
        /// The result is passed straight into CheckDirectory.
        /// </summary>
        long GetCurrentDirectoriesUsedSize();
    }

    /// <summary>
    /// Defines file system contract
    /// </summary>
    public interface IFileSystem
    {
                /// <summary>
        /// Gets list of the files from given directory, directories are not included into response.
        /// </summary>
        /// <param name="directory">root directory</param>
        /// <returns></returns>
        List<string> GetFiles(string directory);

        /// <summary>
        /// Gets list of of subdirectories
        /// </summary>
        /// <param name="transferFolder">root directory</param>
        /// <returns></returns>
        string[] GetSubdirectories(string transferFolder);

        /// <summary>
        /// Tries to acquire lock for the given directory
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        bool TryAcquireDirectoryLock(string directory);

        /// <summary>
        /// Copies file from source to target
        /// </summary>
        /// <param name="srcPath">source</param>
        /// <param name="targetPath">target</param>
        void CopyFile(string srcPath, string targetPath);

        /// <summary>
        /// Moves file from source to target
        /// </summary>
        /// <param name="srcPath">source</param>
        /// <param name="targetPath">target</param>
        void MoveFile(string srcPath, string targetPath);

        /// <summary>
        /// Returns whether file is locked
        /// </summary>
        /// <param name="path">File path to verify</param>
        /// <returns></returns>
        bool IsFileLocked(string path);

        /// <summary>
        /// Gets the last write time of file or directory
        /// </summary>
        /// <param name="path">File path to verify</param>
        /// <returns>Returns date of last write UTC</returns>
        DateTime GetLastWriteTimeUtc(string path);

        /// <summary>
        /// Gets total free space of the file system containing speecified path
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>Total free space of the file system</returns>
        long GetkDiskFreeSpace(string path);

        /// <summary>
        /// Deletes file or directory
        /// </summary>
        /// <param name="path">path to delete</param>
        void DeleteFileOrDirectory(string path);

        /// <summary>
        /// Chechks whether specified directory can be read and written
        /// </summary>
        /// <param name="directory">Directory path</param>
        /// <returns>True if directory exists and can be written and read if it does not exist, false overwise</returns>
        bool CheckDirectoryAccess(string directory);
        
        /// <summary>
        /// Gets the directory's size
        /// </summary>
        /// <param name="folder">Folder path</param>
        /// <returns>Size of the directory</returns>
        long GetFolderSize(string folder);

    }
}
