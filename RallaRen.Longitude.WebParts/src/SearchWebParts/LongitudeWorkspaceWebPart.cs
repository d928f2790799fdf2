/*
 * Puts a button on the page that launches the workspace, with no web part chrome around it. OnInit
 * resolves the HTML resource folder, the JavaScript resource folder and the preview service
 * address into server-relative URLs, and the later stages depend on them. CreateChildControls adds
 * a versioned stylesheet link and a script setting the export template path to the page head, then
 * adds the button. OnPreRender registers the viewer and workspace script includes and a startup
 * script. That script builds a DocumentViewer and passes it a function that shows the button, with
 * a slide when Animated is true, and then builds the workspace object. The button ID, the right
 * margin and the animation flag tie the markup to that script.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using RallaRen.Longitude.WebParts.WebPartUtils;
using RallaRen.Longitude.WebParts.Business.Resources;

namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    [XmlRoot(Namespace = "RallaRen.Longitude.WebParts.SearchWebParts")]
    public class LongitudeWorkspaceWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// These three URLs are set in OnInit, and CreateChildControls and OnPreRender read them,
        /// so they assume OnInit has already run.
        /// </summary>
        private string m_ResourcesUri;
        private string m_ResourcesUriHTML;
        private string m_ServiceUri;


        //Constants
        private const string TemplatePathDefaultValue = "/WebServices/ZaltatecCache/Resources/ExportTemplate.xlsx";
        private const bool ANIMATED_DEFAULT = true;
        /// <summary>
        /// The value -1 marks "no explicit margin": the button gets no inline style, and the script
        /// receives -1.
        /// </summary>
        private const int RIGHT_DEFAULT = -1;
        private bool m_Animated = ANIMATED_DEFAULT;
        private int m_RightSpace = RIGHT_DEFAULT;
        private static readonly ILongitudeLog m_Log = new WFELogManager(LongitudeServiceType.Search).GetLogger(typeof(LongitudeWorkspaceWebPart));

        //UI Contants
        private static string WSBUTTON_ID = "BAI_LaunchWorkspace";

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);

            // With no chrome, the part renders without a title bar or border.
            this.ChromeType = PartChromeType.None;

            // SPUtility turns the ~layouts and ~SiteCollection prefixes into server-relative paths
            // for the current site.
            m_ResourcesUri = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~layouts/RallaRen.Longitude.WebPartsSps2013/5.0.0.0__27b9aebdaffcdfdf/");
            m_ResourcesUriHTML = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~layouts/RallaRen.Longitude.WebPartsSps2013/5.0.0.0__27b9aebdaffcdfdf/HTMLViewer/");
            m_ServiceUri = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~SiteCollection/_vti_bin/Longitude5");
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            // Registration is keyed by name, so with several instances of this part on a page the
            // includes are added once.
            if (!Page.ClientScript.IsClientScriptIncludeRegistered("RallaRen.DocumentViewer"))
            {
                Page.ClientScript.RegisterClientScriptInclude(Page.GetType(), "RallaRen.DocumentViewer", string.Format("{0}{1}", m_ResourcesUriHTML, ResourceContext.WebPartResources.AddVersionToResourceUrl("src/js/RallaRen.DocumentViewer.js")));
            }

            if (!Page.ClientScript.IsClientScriptIncludeRegistered("RallaRen.WorkspaceWebPart"))
            {
                Page.ClientScript.RegisterClientScriptInclude(Page.GetType(), "RallaRen.WorkspaceWebPart", string.Format("{0}{1}", m_ResourcesUriHTML, ResourceContext.WebPartResources.AddVersionToResourceUrl("workspaceWebPart.js")));
            }

            if (!Page.ClientScript.IsStartupScriptRegistered("RallaRen.WorkspaceWebPartInitScript"))
            {
                // The placeholders hold the service URL {0}, the HTML resource URL {1}, the right
                // space {2}, the button ID {3} and the animation flag {4}, and doubled braces are
                // literal braces. With the defaults the script runs new
                // RallaRen.WorkspaceWebPart(-1,'BAI_LaunchWorkspace',true) after a 300 ms slide.
                // With the flag false it shows the button and calls the init function at once.
                Page.ClientScript.RegisterStartupScript(Page.GetType(), "RallaRen.WorkspaceWebPartInitScript", string.Format("<script type=\"text/javascript\"> function BAI_initWSWebPart () {{ new RallaRen.WorkspaceWebPart({2},'{3}',{4}); }} new RallaRen.DocumentViewer('{0}','{1}', null, null, function() {{ if({4}) {{DV$('#{3}').show('slide', {{ direction:'right' }}, 300, BAI_initWSWebPart);}} else {{DV$('#{3}').show(); BAI_initWSWebPart();}} }}); </script>", m_ServiceUri, m_ResourcesUriHTML, m_RightSpace, WSBUTTON_ID, m_Animated.ToString().ToLower()));
            }
        }

        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();


                // Page.Header is null unless the page's head element runs at the server, and then
                // this line would throw.
                HtmlGenericControl stylesheetLink = new HtmlGenericControl("link");
                stylesheetLink.Attributes.Add("rel", "stylesheet");
                stylesheetLink.Attributes.Add("type", "text/css");
                stylesheetLink.Attributes.Add("ms-design-css-conversion", "no");
                stylesheetLink.Attributes.Add("href", string.Format("{0}{1}", m_ResourcesUriHTML, ResourceContext.WebPartResources.AddVersionToResourceUrl("workspaceWebPart.css")));

                Page.Header.Controls.Add(stylesheetLink);

                HtmlGenericControl configLinks = new HtmlGenericControl("script");
                configLinks.Attributes.Add("type", "text/javascript");
                // TemplatePath is JavaScript-encoded before it is written into the script literal.
                configLinks.InnerHtml = string.Format("RallaRen_ExcelExportTemplate='{0}';", System.Web.HttpUtility.JavaScriptStringEncode(TemplatePath));

                Page.Header.Controls.Add(configLinks);

                // For example, with RightSpace 20 the button gets the style "right: 20px"; with -1
                // its placement is left to the stylesheet.
                HtmlInputButton wsbutton = new HtmlInputButton();
                wsbutton.ID = WSBUTTON_ID;
                // The static ID mode makes the rendered id exactly BAI_LaunchWorkspace, which the
                // startup script's '#' selector depends on.
                wsbutton.ClientIDMode = ClientIDMode.Static;

                //besides the style, we don't manipulate the button placement
                if (m_RightSpace != RIGHT_DEFAULT)
                    wsbutton.Style.Value = string.Format("right: {0}px", m_RightSpace);

                wsbutton.Attributes.Add("onclick", "RallaRen.WorkspaceWebPart.loadWorkspace();");

                this.Controls.Add(wsbutton);
                
            }
            catch (Exception ex)
            {
                // The error is logged, then rethrown with "throw;" so the page still fails and the
                // original stack trace is kept.
                m_Log.Error("Error occured while creating child controls: " + ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// A null or empty stored value reads back as the default path, so clearing the setting
        /// restores the default.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Category("Workspace Settings")]
        [Description("Path to the excel file to be used as an export template.")]
        [DefaultValue(TemplatePathDefaultValue)]
        [Browsable(true)]
        [FriendlyName("Path to the export template file")]
        public string TemplatePath { get { return String.IsNullOrEmpty(m_TemplatePath) ? TemplatePathDefaultValue : m_TemplatePath; } set { m_TemplatePath = value; } } string m_TemplatePath;

        [WebPartStorage(Storage.Shared)]
        [Category("Workspace Settings")]
        [Description("Sets the workspace to start with animation")]
        [DefaultValue(true)]
        [Browsable(true)]
        [FriendlyName("Start animation")]
        public bool Animated { get { return m_Animated; } set { m_Animated = value; } }


        [ReadOnly(true)]
        [Description("Smart Previews version")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        [FriendlyName("Smart Previews version")]
        public string AssemblyVersion
        {
            // The value is read from the assembly on each access, and the empty setter ignores any
            // value stored with the part.
            get { return AssemblyUtils.GetExecutingAssemblyVersion(); }
            set { }
        }

        /// <summary>
        /// The value goes both into the button's inline style and into the startup script, and -1
        /// skips the style.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Category("Workspace Settings")]
        [Description("Sets the workspace/button margin from the right in pixels")]
        [DefaultValue(-1)]
        [Browsable(true)]
        [FriendlyName("Right margin (px). Set to -1 to compute automatically.")]
        public int RightSpace { get { return m_RightSpace; } set { m_RightSpace = value; } }
    }
}
