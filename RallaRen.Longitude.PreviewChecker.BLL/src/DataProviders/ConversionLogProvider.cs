/*
 * Lists conversion log files in the server's configured log directory, in the reverse of the order
 * Directory.GetFiles returns them.
 */
using System.IO;
using System.Linq;
using RallaRen.Longitude.Administration;


namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    class ConversionLogProvider : ILogProvider
    {
        private const string ConversionLogFileMask = @"Conversion*.log";

        public string[] GetLogFiles()
        {
            return Directory.GetFiles(ServerSettings.Current.LogDirectory, ConversionLogFileMask).Reverse().ToArray();
        }
    }
}
