using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.DocumentLibraryPlugin.ConfigurationWebEventReceiver
{
    /// <summary>
    /// Web Events
    /// </summary>
    public class ConfigurationWebEventReceiver : SPWebEventReceiver
    {
        /// <summary>
        /// A web was provisioned.
        /// </summary>
        public override void WebProvisioned(SPWebEventProperties properties)
        {
            // Only defers to the base handler; a newly provisioned web gets no configuration from
            // this receiver.
            base.WebProvisioned(properties);
        }
    }
}
