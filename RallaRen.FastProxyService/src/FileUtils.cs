using System;
using System.IO;
using System.Threading;

namespace RallaRen.FastProxyService
{
    internal static class FileUtils
    {
        /// <summary>
        /// Opens the file, retrying while another process holds it; null when it is still locked
        /// after the timeout.
        /// </summary>
        public static FileStream WaitAndOpenFile(string path, FileAccess access, FileShare share, TimeSpan timeout)
        {
            var until = DateTime.Now + timeout;
            while (true)
            {
                try
                {
                    return new FileStream(path, FileMode.Open, access, share);
                }
                catch (IOException) when (File.Exists(path) && DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
                catch (IOException) when (File.Exists(path))
                {
                    return null;
                }
            }
        }
    }
}
