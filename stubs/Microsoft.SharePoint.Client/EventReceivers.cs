// Stand-in for Microsoft.SharePoint.Client.EventReceivers: the remote event service contract that
// SharePoint calls on an add-in's event receiver, and the event it sends.
using System;
using System.ServiceModel;

namespace Microsoft.SharePoint.Client.EventReceivers
{
    [ServiceContract]
    public interface IRemoteEventService
    {
        [OperationContract]
        SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties);

        [OperationContract(IsOneWay = true)]
        void ProcessOneWayEvent(SPRemoteEventProperties properties);
    }

    public enum SPRemoteEventType { AppInstalled, AppUninstalling }

    public class SPRemoteEventProperties
    {
        public SPRemoteEventType EventType { get; set; }
        public SPRemoteAppEventProperties AppEventProperties { get; set; }
    }

    public class SPRemoteAppEventProperties
    {
        public Uri HostWebFullUrl { get; set; }
        public Uri AppWebFullUrl { get; set; }
    }

    public class SPRemoteEventResult
    {
    }
}
