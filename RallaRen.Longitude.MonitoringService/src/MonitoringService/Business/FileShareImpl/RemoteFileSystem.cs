/*
 * Implements IFileSystem over local Windows paths and UNC shares with System.IO, one kernel32 call
 * and the FastDirectoryEnumerator helper. Copies and moves write to a temporary name in the target
 * folder and rename it, so the target name appears only once the content is complete, and a move
 * deletes its source last. A directory is claimed by writing a Lock file that holds the machine
 * name, and GetFiles hides that file from listings. Access to a folder is probed by creating and
 * deleting a TestFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using CodeProject;
using System.Security;
using System.Threading;

namespace RallaRen.Longitude.MonitoringService.Business.FileShareImpl
{
    /// <summary>
    /// Defines remote file system and its most basic operations
    /// </summary>
    class RemoteFileSystem : IFileSystem
    {
        /// <summary>
        /// The free space reported is for the drive letter of the path's root. A UNC path
        /// (\\server\share\...) has no drive letter, so its share's free space is asked of Windows.
        /// </summary>
        public long GetkDiskFreeSpace(string path)
        {
            // Example: for D:\in\a.pdf the root is D:\ and the letter D is used below; for
            // \\srv\share\in\a.pdf the root is \\srv\share.
            var root = Path.GetPathRoot(path);
            if (root.StartsWith(@"\\"))
            {
                ulong freeBytesAvailable, totalBytes, totalFreeBytes;
                // The share's root (\\server\share) needs a trailing backslash.
                if (!GetDiskFreeSpaceEx(root + @"\", out freeBytesAvailable, out totalBytes, out totalFreeBytes))
                    throw new System.ComponentModel.Win32Exception();
                // freeBytesAvailable is the space available to the calling account, which can be
                // less than totalFreeBytes when disk quotas apply; the ulong is cast to long.
                return (long)freeBytesAvailable;
            }
            var driveInfo = new DriveInfo(root.Substring(0, 1));
            // AvailableFreeSpace likewise takes the current user's disk quota into account.
            return driveInfo.AvailableFreeSpace;
        }

        /// <summary>
        /// SetLastError lets the Win32Exception above pick up the error code of the failed call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        public void CopyFile(string sourceFile, string targetFile)
        {
            CopyOrMoveFile(sourceFile, targetFile, false);
        }

        public void MoveFile(string sourceFile, string targetFile)
        {
            CopyOrMoveFile(sourceFile, targetFile, true);
        }
        
        /// <summary>
        /// Moves file in a consistency safe way (ensure file disappears in the original location only after it appears in its final destination)
        /// </summary>
        /// <param name="sourceFile">source file</param>
        /// <param name="targetFile">target file</param>
        /// <param name="deleteSourceFile">if true, perform move operation</param>
        private static void CopyOrMoveFile(string sourceFile, string targetFile, bool deleteSourceFile)
        {
            // The temp name is the target with its extension dropped. Example: T:\out\a.pdf is
            // first written as T:\out\a and then renamed to T:\out\a.pdf.
            var tempName = Path.ChangeExtension(targetFile, null);
            var copied = false;
            try
            {
                // delete temp file if it exists
                if (File.Exists(tempName))
                {
                    m_Logger.DebugFormat("Move operation: deleting temp file '{0}'", tempName);
                    File.Delete(tempName);
                }

                // An existing target is deleted first because File.Move does not overwrite. If the
                // target is read-only, both the target and the source have their attributes reset
                // to Archive alone.
                if (File.Exists(targetFile))
                {
                    m_Logger.DebugFormat("Move operation: removing readonly attribute from target file '{0}'", targetFile);
                    if ((File.GetAttributes(targetFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(sourceFile, FileAttributes.Archive);
                        File.SetAttributes(targetFile, FileAttributes.Archive);
                    }
                    m_Logger.DebugFormat("Move operation: deleting target file '{0}'", targetFile);
                    File.Delete(targetFile);
                }

                // always copy file to target location under temp name, copy with rename operation does not preserve date created (which can be used as a first time published date)
                File.Copy(sourceFile, tempName, false);

                // ensure target file has current last write time
                File.SetLastWriteTime(tempName, DateTime.Now);

                // rename target file
                File.Move(tempName, targetFile);                
                // Set only after the rename succeeds; if any earlier step throws, the exception
                // propagates and the source is kept.
                copied = true;
                
            }
            finally
            {
                // The source is deleted on a move only after the target is in place. Delete errors
                // are only logged.
                if (deleteSourceFile && copied)
                {
                    try
                    {
                        m_Logger.DebugFormat("Move operation: deleting source file '{0}' on demand", sourceFile);
                        File.Delete(sourceFile);
                    }
                    catch(Exception exc)
                    {
                        m_Logger.Error(string.Format("Cannot delete file {0}", sourceFile), exc);
                    }
                }
            }
        }

        public System.Collections.Generic.List<string> GetFiles(string directory)
        {
            // Entries are mapped to their paths as the enumerator yields them.
            var files = FastDirectoryEnumerator.EnumerateFiles(directory).Select(f => f.Path).ToList();

            // Removes the Lock file written by TryAcquireDirectoryLock so it is never queued for
            // copying.
            files.RemoveAll(d => Path.GetFileName(d) == LockFileName);
            return files;
        }      

        public DateTime GetLastWriteTimeUtc(string path)
        {
            return Directory.GetLastWriteTimeUtc(path);
        }

        public string[] GetSubdirectories(string transferFolder)
        {
            return Directory.GetDirectories(transferFolder, "*", SearchOption.TopDirectoryOnly);
        }

        const string LockFileName = "Lock";
        const string TestFileName = "TestFile";

        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(RemoteFileSystem));

        /// <summary>
        /// A file counts as unlocked only if it opens for exclusive read/write. Each IOException or
        /// UnauthorizedAccessException waits 100 ms and retries, up to 10 attempts, so a busy file
        /// returns true after about a second. A missing file raises FileNotFoundException, which is
        /// an IOException, so it is also reported as locked.
        /// </summary>
        public bool IsFileLocked(string path)
        {
            var isLocked = true;

            var retry = 10;
            while (0 < retry)
            {
                try
                {
                    File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                    isLocked = false;
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(100);
                    continue;
                }
                finally
                {
                    // Runs on every pass, including the successful one that breaks out of the
                    // loop.
                    retry--;
                }
            }
            return isLocked;
        }

        public bool TryAcquireDirectoryLock(string directory)
        {
            try
            {
                // CreateNew fails if a Lock file already exists, so only one machine can create
                // it; the file records this machine's name.
                using (var lockFile = new StreamWriter(new FileStream(Path.Combine(directory, LockFileName), FileMode.CreateNew)))
                {
                    lockFile.WriteLine(System.Environment.MachineName);
                }
                return true;
            }
            catch
            {
                try
                {
                    // maybe this machine owns lock already
                    using (var lockFile = File.OpenText(Path.Combine(directory, LockFileName)))
                    {
                        // Re-acquiring succeeds when the first line matches this machine's name,
                        // ignoring case; this is how an owned session keeps passing on later
                        // ticks. Any failure to read the file gives false.
                        if (string.Compare(lockFile.ReadLine(), System.Environment.MachineName, true) == 0)
                        {
                            m_Logger.DebugFormat("Re-acquired lock for {0} on directory {1}", System.Environment.MachineName, directory);
                            return true;
                        }
                    }
                }
                catch
                {
                    return false;
                }
                return false;
            }
        }

        public void DeleteFileOrDirectory(string path)
        {
            // A directory is deleted recursively with its contents; any other path is treated as a
            // file.
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, true);
                m_Logger.DebugFormat("Deleted directory '{0}'", path);
            }
            else
            {
                System.IO.File.Delete(path);
                m_Logger.DebugFormat("Deleted file '{0}'", path);

            }
        }

        /// <summary>
        /// Returns false for a directory that does not exist and does not create it. Access is
        /// proven by opening or creating TestFile exclusively and then deleting it, and any
        /// exception counts as no access; an existing file named TestFile is deleted by this check.
        /// </summary>
        public bool CheckDirectoryAccess(string directory)
        {
            var retValue = false;
            try
            {

                if (Directory.Exists(directory))
                {
                    var testFilePath = Path.Combine(directory, TestFileName);
                    File.Open(testFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None).Close();
                    m_Logger.DebugFormat("Checking permissions. Deleting test file '{0}'", testFilePath);
                    File.Delete(testFilePath);
                    m_Logger.DebugFormat("Checking permissions. Test file'{0}' successfully deleted", testFilePath);

                    retValue = true;
                }
            }
            catch
            {
                retValue = false;
            }

            return retValue;
        }

        public long GetFolderSize(string folder)
        {
            // Sums the byte sizes of files directly in the folder; files in subfolders are not
            // counted.
            return FastDirectoryEnumerator.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly).Sum(a => a.Size);
        }
    }
}
