using System.IO;
using System.Linq;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// Provides useful extension methods for the DirectoryInfo object
    /// </summary>
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// Gets the size of the directory in MB
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        public static int GetDirectorySize(this DirectoryInfo directoryInfo)
        {

            // Sizes are summed in bytes and only the total is divided, so sub-folder results,
            // already whole MB, lose their remainder; e.g. 1.5 MB of files plus a 2.9 MB
            // sub-folder gives (1.5 MB + 2 * 1048576 bytes) 3 MB.
            long totalSizeOfFiles = directoryInfo.GetFiles().Sum(file => file.Length);
            DirectoryInfo[] subDirs = directoryInfo.GetDirectories();
            // Whole MB rounded down; e.g. 3,500,000 bytes gives 3. The cast to int covers sizes up
            // to about 2 PB.
            int totalSize = (int) ((totalSizeOfFiles + subDirs.Sum(dir => (long) GetDirectorySize(dir) * 1024 * 1024)) / (1024 * 1024));

            return totalSize;
        }
    }
}
