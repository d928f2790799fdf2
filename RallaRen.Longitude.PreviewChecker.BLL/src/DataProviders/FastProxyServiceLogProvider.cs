/*
 * Lists FastProxyService log files in the directory given at construction, in the reverse of the
 * order Directory.GetFiles returns them. Any failure, such as a missing directory, is logged and
 * yields an empty array instead of an exception.
 */
using System;
using System.IO;
using System.Linq;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    class FastProxyServiceLogProvider : ILogProvider
    {
        public const string FPSLogFileMask = @"FastProxyService-*.log";
        private readonly string m_Path;

        public FastProxyServiceLogProvider(string path)
        {
            m_Path = path;
        }

        public string[] GetLogFiles()
        {
            try
            {
                return Enumerable.Reverse(Directory.GetFiles(m_Path, FPSLogFileMask)).ToArray();
            }
            catch (Exception ex)
            {
                var logger = LogManager.GetLogger(GetType());
                logger.Error(null, ex);
            }

            return new string[0];
        }
    }
}
