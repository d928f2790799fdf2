/*
 * Finds the directory of the installed FastProxyWindowsService executable by querying WMI
 * Win32_Service for that name and reading its PathName. Surrounding quotes are trimmed before the
 * directory is taken. If several services match, the last one wins; if none matches, the method
 * returns null.
 */
using System.IO;
using System.Management;

namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    public static class FastProxyServiceHelper
    {
        private const string FastProxyServiceName = @"FastProxyWindowsService";

        public static string GetFastProxyServiceFolder()
        {
            var searcher =
                new ManagementObjectSearcher(new WqlObjectQuery(string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", FastProxyServiceName)));

            var collection = searcher.Get();

            string path = null;

            foreach (var o in collection)
            {
                var service = (ManagementObject)o;
                path = service.GetPropertyValue("PathName").ToString();
            }

            if (!string.IsNullOrEmpty(path))
            {
                path = Path.GetDirectoryName(path.Trim('"'));
            }

            return path;
        }
    }
}
