/*
 * Tests the preview option features for document libraries. The web-application feature writes
 * deployment settings into property bags, the viewer configuration reads what the web feature
 * stored, and the new-web feature activates the web feature on one new sub web only.
 * CreateWebApplication registers the web and web-application feature definitions once for the
 * farm, both rooted at a FEATURES folder under the test base directory. It returns a new web
 * application added to the content service. Each test uses its own site URL, because the farm is
 * shared.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentLibraryPlugin.Features.PreviewContextOption;
using RallaRen.DocumentLibraryPlugin.Features.PreviewContextOptionConfiguration;
using RallaRen.DocumentLibraryPlugin.Features.PreviewContextOptionNewWebConfiguration;
using RallaRen.Longitude.Sharepoint.Configuration;
using Xunit;

namespace SharePoint.Tests
{
    public class PreviewContextOptionTests
    {
        /// <summary>
        /// The ids the two feature definitions are registered under. The tests activate features
        /// and look them up by these ids.
        /// </summary>
        private static readonly Guid WebFeatureId = new Guid("245747d7-6cc4-40e6-8e33-f1b428f1fb94");
        private static readonly Guid WebAppFeatureId = new Guid("ec4694d9-c909-4cf7-a6f5-66347ace0541");

        /// <summary>Installs both features as the solution package does, with the hive's CONFIG folder beside them.</summary>
        private static SPWebApplication CreateWebApplication()
        {
            var featuresDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hive", "TEMPLATE", "FEATURES", "PreviewContextOption");
            Directory.CreateDirectory(featuresDir);
            var definitions = SPFarm.Local.FeatureDefinitions;
            // Both definitions are added together, so checking one id tells whether both exist
            // from an earlier test.
            if (definitions[WebFeatureId] == null)
            {
                foreach (var (id, receiver) in new[] { (WebFeatureId, typeof(PreviewContextOptionEventReceiver)), (WebAppFeatureId, typeof(PreviewContextOptionConfigurationEventReceiver)) })
                    definitions.Add(new SPFeatureDefinition { Id = id, RootDirectory = featuresDir, ReceiverClass = receiver.FullName, ReceiverAssembly = receiver.Assembly.FullName });
            }
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            return webApp;
        }

        [Fact]
        public void WebApplicationFeatureStoresDeploymentTypeAndSiteRelativeUrls()
        {
            var webApp = CreateWebApplication();
            var site = webApp.Sites.Add("http://preview-option/sites/docs");

            // Activated at web-application level only.
            webApp.Features.Add(WebAppFeatureId);

            var bag = site.RootWeb.AllProperties;
            // Feature status goes into the web application's properties. The root web gets
            // "PerSite" and a service URL built from the site's server-relative path plus
            // "/_vti_bin/Longitude5".
            Assert.Equal("True", webApp.Properties["PnP.Config.Key.RallaRen.DocumentLibraryPlugin.WebAppFeatureStatus._Site_"]);
            Assert.Equal("PerSite", bag["PnP.Config.Key.RallaRen.DocumentLibraryPlugin.DeploymentType._Site_"]);
            Assert.Equal("/sites/docs/_vti_bin/Longitude5", bag["PnP.Config.Key.RallaRen.DocumentLibraryPlugin.HTMLPreviewServiceUrl._Site_"]);
            // The web feature is not activated on the root web by this step.
            Assert.Null(site.RootWeb.Features[WebFeatureId]);
        }

        [Fact]
        public void ViewerConfigurationReadsTheViewerStoredForTheSiteCollection()
        {
            var site = CreateWebApplication().Sites.Add("http://viewer-config/sites/team");
            var subWeb = site.RootWeb.Webs.Add("projects");

            site.RootWeb.Features.Add(WebFeatureId);

            // The URL names a library in a sub web, yet the value read is the one the web feature
            // stored for the site collection.
            var viewer = new SPViewerConfigurationManger().GetProperty("PnP.Config.Key.RallaRen.DocumentLibraryPlugin.Viewer._Site_", subWeb.Url + "/Shared Documents");
            Assert.Equal("Longitude", viewer);
        }

        [Fact]
        public void NewWebGetsTheDefaultStateAndOtherWebsKeepTheirOwn()
        {
            var site = CreateWebApplication().Sites.Add("http://new-web-config/sites/team");
            var newWebFeature = typeof(PreviewContextOptionNewWebConfigurationEventReceiver);
            // Registered only if missing, since the farm outlives this test.
            if (SPFarm.Local.FeatureDefinitions[newWebFeature.GUID] == null)
                SPFarm.Local.FeatureDefinitions.Add(new SPFeatureDefinition { Id = newWebFeature.GUID, ReceiverClass = newWebFeature.FullName, ReceiverAssembly = newWebFeature.Assembly.FullName });
            // Set by hand, the deployment type the web-application feature would write.
            site.RootWeb.AllProperties["PnP.Config.Key.RallaRen.DocumentLibraryPlugin.DeploymentType._Site_"] = "PerSite";
            // Created beside the new web. It and the root web must stay without the web feature.
            var switchedOff = site.RootWeb.Webs.Add("archive");
            var newWeb = site.RootWeb.Webs.Add("projects");

            // Activating the new-web feature here should turn on the web feature for this web
            // alone.
            newWeb.Features.Add(newWebFeature.GUID);

            Assert.NotNull(newWeb.Features[WebFeatureId]);
            Assert.Null(switchedOff.Features[WebFeatureId]);
            Assert.Null(site.RootWeb.Features[WebFeatureId]);
        }
    }
}
