/*
 * Hosts a DocumentViewerControl and configures it from the web part's settings. The control comes
 * from the virtual CreateDocumentViewer factory, given the browser support worked out from the
 * request's user agent, and is added in CreateChildControls. OnLoad makes sure the control exists.
 * It then resolves the service and resource URLs and builds a startup script. The script starts
 * with the thumbnail options and continues with global JavaScript assignments for the
 * queued-generation settings. OnPreRender registers the viewer scripts on the page.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using RallaRen.LongitudePreviewServices.Search;
using RallaRen.Longitude.WebParts.Models;
using System.Collections.Generic;
using RallaRen.DocumentPreview.WebControls;
using RallaRen.Longitude.Sharepoint.Configuration;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.BrowserFilter;
using System.Web;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    [XmlRoot(Namespace = "RallaRen.Longitude.WebParts.SearchWebParts")]
    public class DocumentViewerWebPart : LongitudeAdministrationWebPart
    {
        /// <summary>
        ///     Constants for browseable and category attributes
        /// </summary>
        private const string WebServiceUrlDefaultValue = "~SiteCollection/_vti_bin/Longitude4/DocumentViewerService.asmx";
        /// <summary>
        /// The preview service address is fixed here and is not exposed as a web part setting,
        /// unlike WebServiceUrl, which can be changed by an editor.
        /// </summary>
        private const string PreviewServiceDefaultValue = "~SiteCollection/_vti_bin/Longitude5";
        private const bool IsQueuedGenerationEnabledDefaultValue = false;
        private static readonly ILongitudeLog m_Logger = new WFELogManager(LongitudeServiceType.Main).GetLogger(typeof(DocumentViewerWebPart));

        protected DocumentViewerControl m_DocumentViewerControl;

        public DocumentViewerWebPart()
        {
            // Attribute defaults only describe the values to designers, so the constructor assigns
            // the real starting values here.
            WebServiceUrl = WebServiceUrlDefaultValue;
            IsLowPriorityPreviewGenerationEnabled = IsQueuedGenerationEnabledDefaultValue;
            ProcessorUsage = UsageLevel.Normal;
        }

        /// <summary>
        /// GetManifestResourceStream(Type, string) prefixes name with the locator type's namespace.
        /// A missing resource gives a null stream, and the StreamReader constructor then throws
        /// ArgumentNullException.
        /// </summary>
        private static string ReadEmbeddedResource(string name)
        {
            string result = string.Empty;
            using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Resources.Embedded.EmbeddedResourcesNamespaceLocator), name)))
            {
                result = streamReader.ReadToEnd();
            }
            return result;
        }

        protected override bool WebPartHidden
        {
            get
            {
                return false;
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            m_DocumentViewerControl = CreateDocumentViewer();
            // The fixed ID keeps the control's naming stable across requests; the base controls
            // are created first so this control is added after them.
            m_DocumentViewerControl.ID = "m_DocumentViewerControl";
            this.Controls.Add(m_DocumentViewerControl);
        }

        /// <summary>
        /// The standard tool part holds the common web part settings, and the custom property tool
        /// part lists the properties marked Browsable below.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();

            toolparts[0] = wptp;
            toolparts[1] = custom;

            return toolparts;
        }

        /// <summary>
        /// Subclasses override this to supply another viewer control. It needs HttpContext.Current,
        /// and it loads the browser rules from SharePoint configuration on every call.
        /// </summary>
        protected virtual DocumentViewerControl CreateDocumentViewer()
        {
            return new DocumentViewerControl(new BrowserChecker(new BrowserRuleLoader(new SPConfigurationManager()).LoadRules()).BrowserSupportForUserAgent(HttpContext.Current.Request.UserAgent));
        }

        /// <summary>
        ///     Set properties on the control from the web part properties
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The viewer control is only created in CreateChildControls, which may not have run
            // yet at load time; without this call the assignments below would hit a null field.
            this.EnsureChildControls();

            // A value starting with "~", such as the default "~SiteCollection/...", is resolved to
            // a server-relative URL; any other value goes through ReplaceTokens.
            m_DocumentViewerControl.WebServiceUrl = HandleURLString(WebServiceUrl);
            m_DocumentViewerControl.HTMLPathPrefix = HandleURLString("~layouts/RallaRen.Longitude.WebPartsSps2013/5.0.0.0__27b9aebdaffcdfdf/HTMLViewer/");
            m_DocumentViewerControl.HTMLPreviewServiceUrl = HandleURLString(PreviewServiceDefaultValue);
            m_DocumentViewerControl.DependentScriptFiles = new List<string>() { "RallaRen.ThumbnailAPI.js" };
            m_DocumentViewerControl.JSResourcePath = HandleURLString("~layouts/RallaRen.Longitude.WebPartsSps2013/5.0.0.0__27b9aebdaffcdfdf/");
            ThumbnailAPIModel thumbnailOptions = new ThumbnailAPIModel();
            // This must follow the two assignments above, because the options read back
            // HTMLPreviewServiceUrl and JSResourcePath. The keys are the OptionName strings, such
            // as "ServiceUri".
            thumbnailOptions.Options.Add(OptionNameAttribute.Get(ThumbnailAPIOptions.ServiceUri), m_DocumentViewerControl.HTMLPreviewServiceUrl + "/DocumentViewerService.svc");
            thumbnailOptions.Options.Add(OptionNameAttribute.Get(ThumbnailAPIOptions.ResourcePath), m_DocumentViewerControl.JSResourcePath);
            // The script starts with whatever the options model's ToString produces, and the lines
            // below add plain JavaScript statements after it.
            m_DocumentViewerControl.StartupScript = thumbnailOptions.ToString();
            // The value is JavaScript-encoded before it is placed inside single quotes in the script.
            m_DocumentViewerControl.StartupScript += string.Format("RallaRen_CewsUrl='{0}';", HttpUtility.JavaScriptStringEncode(CewsUrl));
            // bool.ToString gives "True" or "False", and lowering it gives a JavaScript literal,
            // for example "RallaRen_IsLowPriorityPreviewGenerationEnabled=false;".
            m_DocumentViewerControl.StartupScript += string.Format("RallaRen_IsLowPriorityPreviewGenerationEnabled={0};", IsLowPriorityPreviewGenerationEnabled.ToString().ToLower());
            // Sends the number of the enum member, e.g. High gives "RallaRen_ThreadMultiplier=4;".
            m_DocumentViewerControl.StartupScript += string.Format("RallaRen_ThreadMultiplier={0};", (int)ProcessorUsage);
        }

        /// <summary>
        /// stringUrl must not be null, since StartsWith is called on it before anything else.
        /// </summary>
        private string HandleURLString(string stringUrl)
        {
            string url = stringUrl;

            if (url.StartsWith("~"))
            {
                url = SPUtility.GetServerRelativeUrlFromPrefixedUrl(url);
            }
            else // Handle tokens
            {
                url = ReplaceTokens(url);
            }

            return url;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The viewer scripts are registered on every render, after the base class has done its
            // own pre-render work.
            base.OnPreRender(e);

            // Register the preview API scripts
            Utilities.RegisterViewerScripts(Page);
        }

        [Category("Connection Options")]
        [DefaultValue(WebServiceUrlDefaultValue)]
        [Description("Web service URL")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        [FriendlyName("Web service URL")]
        public string WebServiceUrl { get; set; }

        /// <summary>
        /// This property has no default; when it is unset, JavaScriptStringEncode turns null into
        /// an empty string and the script gets RallaRen_CewsUrl=''.
        /// </summary>
        [Category("Queued Preview Generation")]
        [Description("CEWS URL")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        [FriendlyName("CEWS URL")]
        public string CewsUrl { get; set; }

        [Category("Queued Preview Generation")]
        [DefaultValue(IsQueuedGenerationEnabledDefaultValue)]
        [WebBrowsable(true), WebDisplayName("Enable queued preview generation"), WebDescription("Files that don't have preivews and are set for Offline Preview generation will be queued for preview generation at search time.")]
        [WebPartStorage(Storage.Shared)]
        public bool IsLowPriorityPreviewGenerationEnabled { get; set; }

        /// <summary>
        /// The numeric value of this setting, 1, 2 or 4, is written into the startup script in
        /// OnLoad.
        /// </summary>
        [Category("Queued Preview Generation")]
        [DefaultValue(UsageLevel.Normal)]
        [WebBrowsable(true), WebDisplayName("Processor usage level"), WebDescription(".")]
        [WebPartStorage(Storage.Shared)]
        public UsageLevel ProcessorUsage { get; set; }
    }
}
