using System.ServiceProcess;

namespace RallaRen.FastProxyService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point: runs the service under the service control manager (mono-service here).
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new FastProxyWindowsService());
        }
    }
}
