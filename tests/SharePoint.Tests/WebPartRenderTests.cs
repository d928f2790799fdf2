using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.Longitude.WebParts.SearchWebParts;
using Xunit;

namespace SharePoint.Tests
{
    public class WebPartRenderTests
    {
        /// <summary>
        /// The web part feature's id. Its definition is rooted at the hive's CONFIG folder under
        /// the test base directory.
        /// </summary>
        private static readonly Guid WebPartsFeatureId = new Guid("31CE75A5-5FBF-4FC5-AF24-EF0E8B98EAED");

        /// <summary>Runs the web part as its page would: init, load, then render.</summary>
        private class Viewer : DocumentViewerWebPart
        {
            /// <summary>
            /// OnInit must run before OnLoad. Rendering into a StringWriter returns the full markup
            /// as a string.
            /// </summary>
            public string Html()
            {
                OnInit(EventArgs.Empty);
                OnLoad(EventArgs.Empty);
                var html = new StringWriter();
                RenderControl(new HtmlTextWriter(html));
                return html.ToString();
            }
        }

        /// <summary>
        /// A request for results.aspx at the test base directory, whose output goes to a discarded
        /// writer.
        /// </summary>
        private class BrowserRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            public BrowserRequest() : base("/", AppDomain.CurrentDomain.BaseDirectory, "results.aspx", "", new StringWriter()) { }

            /// <summary>
            /// Only the User-Agent header is replaced. Every other header comes from the base
            /// request.
            /// </summary>
            public override string GetKnownRequestHeader(int index) => index == HeaderUserAgent ? "Mozilla/5.0 (X11; Linux x86_64)" : base.GetKnownRequestHeader(index);
        }

        /// <summary>The workspace web part on a page with a head: init and child controls, then the head is rendered.</summary>
        private class Workspace : LongitudeWorkspaceWebPart
        {
            public string HeadHtml(Page page)
            {
                var head = new HtmlHead();
                // The head is added to the page before the web part, so the head is already the
                // page's header when the web part adds its script.
                page.Controls.Add(head);
                // HtmlHead is sealed: its init, which makes it the page's header, is called as the page would.
                typeof(HtmlHead).GetMethod("OnInit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(head, new object[] { EventArgs.Empty });
                page.Controls.Add(this);
                OnInit(EventArgs.Empty);
                // Called directly because no page lifecycle runs here to create child controls.
                CreateChildControls();
                var html = new StringWriter();
                // Only the head is rendered, since that is where the script string must appear.
                head.RenderControl(new HtmlTextWriter(html));
                return html.ToString();
            }
        }

        [Fact]
        public void WorkspaceWebPartWritesATemplatePathWithAnApostropheAsAScriptString()
        {
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            SPContext.Current = new SPContext(webApp.Sites.Add("http://workspace/sites/search"));
            // As in the viewer test, the cache is touched before HttpContext.Current is set.
            HttpRuntime.Cache.Insert("settings", 0);
            var page = new Page();
            HttpContext.Current = new HttpContext(new BrowserRequest());

            string html = new Workspace { TemplatePath = "/sites/search/Shared Documents/O'Brien's template.xlsx" }.HeadHtml(page);

            Assert.Contains("RallaRen_ExcelExportTemplate='/sites/search/Shared Documents/O\\u0027Brien\\u0027s template.xlsx';", html);
        }

        [Fact]
        public void DocumentViewerWebPartRendersTheViewerWithItsServiceUrls()
        {
            // Only a root directory is given, with no receiver.
            SPFarm.Local.FeatureDefinitions.Add(new SPFeatureDefinition { Id = WebPartsFeatureId, RootDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hive", "CONFIG", "LongitudeWebParts") });
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            SPContext.Current = new SPContext(webApp.Sites.Add("http://viewer/sites/search"));
            // Mono reads the serializer's and the cache's settings from web.config once a request context is set: read them before.
            HttpRuntime.Cache.Insert("settings", 0);
            // Deserializing an empty rules list makes the serializer read its settings now, before
            // the request context exists.
            new System.Xml.Serialization.XmlSerializer(typeof(RallaRen.Longitude.BrowserFilter.BrowserRulesCollection)).Deserialize(new StringReader("<Rules/>"));
            HttpContext.Current = new HttpContext(new BrowserRequest());

            // Static client ids keep control ids as given. The CEWS URL holds an apostrophe to
            // test escaping.
            string html = new Viewer { ClientIDMode = ClientIDMode.Static, CewsUrl = "http://cews/o'brien" }.Html();

            // The service URL is built from the site's server-relative path.
            Assert.Contains("data-previewserviceurl=\"/sites/search/_vti_bin/Longitude5\"", html);
            Assert.Contains("RallaRen_IsLowPriorityPreviewGenerationEnabled=false;", html);
            Assert.Contains("RallaRen_CewsUrl='http://cews/o\\u0027brien';", html);
        }
    }
}
