/*
 * Treats a server name as this machine when it equals the machine name, ignoring case.
 */
using System;

namespace RallaRen.Longitude.Administration
{
    public class LocalImportServerFinder : ILocalImportServerFinder
    {
        public bool IsLocalImportServer(string serverName)
        {
            int result = String.Compare(Environment.MachineName, serverName, true);
            return result == 0;
        }
    }
}
