/*
 * Lists SpsMonitoringService log files in the server's configured log directory, in the reverse of
 * the order Directory.GetFiles returns them.
 */
using System.IO;
using System.Linq;
using RallaRen.Longitude.Administration;


namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    class SpsMonitoringLogProvider : ILogProvider
    {
        private const string SpsMonLogFileMask = @"SpsMonitoringService-*.log";

        public string[] GetLogFiles()
        {
            return
                Directory.GetFiles(ServerSettings.Current.LogDirectory, SpsMonLogFileMask).Reverse().ToArray();
        }
    }
}
