/*
 * Builds the ImportServer object for this machine in combined mode, with a CPU share of 0.5 and an
 * admin URL whose loopback host is rewritten to the machine name.
 */
using System;
using RallaRen.Utils;
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.Administration
{
    public class LocalImportServerCreator : ILocalImportServerCreator
    {
        private string m_LocalAdminUrl;
        private const Single DefaultCpuUsage = 0.5f;

        public LocalImportServerCreator(string localAdminUrl)
        {
            LocalAdminUrl = localAdminUrl;
        }
        public ImportServer CreateLocalImportServer()
        {
            // Order starts at -1; saving through ImportServerLoader replaces it with the number
            // the database returns.
            return new ImportServer(Environment.MachineName, -1, LocalAdminUrl, DefaultCpuUsage, ImportServerMode.CombinedMode);
        }

        private string LocalAdminUrl
        {
            get { return m_LocalAdminUrl; }
            set
            {
                Uri uri = new Uri(value);
                UriBuilder uriBuilder = new UriBuilder(uri);
                if (uri.IsLoopback)
                {
                    uriBuilder.Host = Environment.MachineName;
                }
                m_LocalAdminUrl = uriBuilder.ToString();
            }
        }
    }
}
