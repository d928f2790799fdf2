using System.Collections.Generic;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;
using RallaRen.PreviewCacheUpdater;
using Xunit;

namespace SharePoint.Tests
{
    public class PreviewCacheUpdaterTests
    {
        [Fact]
        public void PathsFoundBySearchMapToTheirCrawlUrl()
        {
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            webApp.Sites.Add("http://cache-updater");
            var index = SearchServiceApplicationProxy.GetProxy(null).Index;
            index.Add(new Dictionary<string, object> { { "Path", @"\\files\a.docx" }, { "ESCBASECRAWLURL", "spworks://files/a.docx" } });
            index.Add(new Dictionary<string, object> { { "Path", @"\\files\b.docx" }, { "ESCBASECRAWLURL", "" } });

            // A short query limit splits the three paths over several queries.
            var found = SharePointProvider.RunQuery("http://cache-updater/", new List<string> { @"\\files\b.docx", @"\\files\c.docx", @"\\files\a.docx" }, 40, "Path", "ESCBASECRAWLURL");

            Assert.Equal(new Dictionary<string, string> { { @"\\files\a.docx", "spworks://files/a.docx" } }, found);
        }
    }
}
