/*
 * Represents an import server on another machine: every control call returns without doing
 * anything and Status always reports Idle, so only the local ImportServer acts on services and the
 * import task.
 */
using RallaRen.Utils;
using RallaRen.Longitude.Administration;
using Microsoft.Win32;

namespace RallaRen.Longitude.Administration
{
    public class RemoteImportServer : BaseImportServer
    {
        public override ServerStatus Status
        {
            get { return ServerStatus.Idle; }
        }

        public RemoteImportServer(string name, int order, string adminUrl, float cpuUsage, int serviceId, ImportServerMode mode): base(name,order,adminUrl,cpuUsage,serviceId,mode)
        {}

        public override void Start(){}

        public override void StartWithDelay(int msecDelay){}

        public override void Stop(bool removePendingDocuments){}

        public override void Recycle(){}

        public override void Recycle(int delay){}

        public void ReloadFarmSettings(int excludedServerOrderNo) { }
    }
}
