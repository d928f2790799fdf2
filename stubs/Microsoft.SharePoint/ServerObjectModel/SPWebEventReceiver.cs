// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the receiver of web
// events that the host calls when a web is provisioned.
namespace Microsoft.SharePoint
{
    public class SPWebEventProperties
    {
        public SPWeb Web { get; set; }
    }

    public class SPWebEventReceiver
    {
        public virtual void WebProvisioned(SPWebEventProperties properties) { }
    }
}
