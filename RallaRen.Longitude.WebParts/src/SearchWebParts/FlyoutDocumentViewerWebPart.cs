/*
 * Shows documents in a flyout viewer. It reuses the document viewer web part's setup but overrides
 * the factory to create a FlyoutDocumentViewerControl, and it shows the assembly version as a
 * read-only setting.
 */
using System;
using RallaRen.DocumentPreview.WebControls;
using System.Web;
using RallaRen.Longitude.Sharepoint.Configuration;
using RallaRen.Longitude.BrowserFilter;
using System.Xml.Serialization;
using System.ComponentModel;
using RallaRen.Longitude.WebParts.WebPartUtils;
using Microsoft.SharePoint.WebPartPages;

namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    [XmlRoot(Namespace = "RallaRen.Longitude.WebParts.SearchWebParts")]
    public class FlyoutDocumentViewerWebPart : DocumentViewerWebPart
    {
        [ReadOnly(true)]
        [Description("Smart Previews version")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        [FriendlyName("Smart Previews version")]
        public string AssemblyVersion
        {
            // The value is read live from the assembly on each access, and the empty setter throws
            // away any stored value.
            get { return AssemblyUtils.GetExecutingAssemblyVersion(); }
            set { }
        }

        protected override DocumentViewerControl CreateDocumentViewer()
        {
            return new FlyoutDocumentViewerControl(new BrowserChecker(new BrowserRuleLoader(new SPConfigurationManager()).LoadRules()).BrowserSupportForUserAgent(HttpContext.Current.Request.UserAgent));
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            this.EnsureChildControls();

            // The cast relies on CreateDocumentViewer above returning a
            // FlyoutDocumentViewerControl; any other control type would throw InvalidCastException
            // here.
            FlyoutDocumentViewerControl viewer = (FlyoutDocumentViewerControl)m_DocumentViewerControl;
        }
    }
}
