/*
 * Tests search and preview-consumption pieces: keyword-query formatting, thesaurus expansion read
 * from a search application's config folder found through the registry, choice of a start page by
 * term hits, thumbnail resource lookup, and two REST services hosted on loopback with
 * WebServiceHost and called with WebClient. The expected page numbers, page count and thumbnail
 * match the three pages and bytes of IndexedPreviewProvider. The workspace values match the single
 * notebook page of NotebookClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using RallaRen.DocumentViewer.Service;
using RallaRen.LongitudePreviewServices.Search;
using RallaRen.LongitudePreviewServices.Search.QueryFormatter;
using RallaRen.PreviewConsumption.Common;
using RallaRen.PreviewConsumption.Processing;
using Xunit;

namespace PreviewServices.Tests
{
    public class PreviewServicesTests
    {
        [Fact]
        public void KeywordQueryOrsPhrasesAndWildcardsAndStemsPlainWords()
        {
            // With stemming on, for `cat "big dog" whale* fish`, the phrase and the wildcard term
            // come first in input order, each quoted and joined by OR. The plain words cat and
            // fish are then gathered into one FORMSOF( INFLECTIONAL, ...) group at the end.
            Assert.Equal("\"big dog\" OR \"whale*\" OR FORMSOF( INFLECTIONAL, \"cat\", \"fish\")",
                new KeywordQueryFormatter("cat \"big dog\" whale* fish", true).Format());
            // With the flag false, the wildcard term is still quoted and placed first, but the
            // plain word stays bare with no FORMSOF group.
            Assert.Equal("\"whale*\" OR cat", new KeywordQueryFormatter("whale* cat", false).Format());
        }

        [Fact]
        public void ThesaurusExpandsAWordToItsExpansionGroupAndKeepsOthers()
        {
            // The trailing separator is kept because every later path is built by string
            // concatenation onto dir.
            var dir = Path.Combine(Path.GetTempPath(), "thesaurus-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir + "Config");
            // One expansion group of three subs; the second sub is multi-word, which shows up
            // quoted in the expected result.
            File.WriteAllText(dir + "Config/tsenu.xml", "<XML ID=\"Microsoft Search Thesaurus\"><thesaurus><diacritics_sensitive>0</diacritics_sensitive>" +
                "<expansion><sub>car</sub><sub>automobile</sub><sub>motor car</sub></expansion></thesaurus></XML>");
            File.WriteAllText(dir + "Config/tsschema.xml", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"tsSchema\"><xs:complexType><xs:attribute name=\"ID\" type=\"xs:string\"/></xs:complexType></xs:element></xs:schema>");
            // The application name in this key, PreviewTests, is the same one given to
            // SearchContext below, and ApplicationPath points at the temp folder holding Config.
            const string key = @"SOFTWARE\Microsoft\Office Server\12.0\Search\Applications\PreviewTests\Gathering Manager";
            using (var registryKey = Registry.LocalMachine.CreateSubKey(key))
                registryKey.SetValue("ApplicationPath", dir);
            try
            {
                // A web application, a site and the current SPContext are created before
                // ThesaurusManager is constructed.
                var webApp = new SPWebApplication();
                SPWebService.ContentService.WebApplications.Add(webApp);
                SPContext.Current = new SPContext(webApp.Sites.Add("http://thesaurus").RootWeb);
                SearchContext.Current = new SearchContext { Name = "PreviewTests" };

                // "car" belongs to the group and is replaced by every sub, with "motor car"
                // quoted; "boat" is in no group and is kept after the expansion, separated by the
                // two spaces in the expected string.
                Assert.Equal("car automobile \"motor car\"  boat", new ThesaurusManager().GetSynonymsForKeyword("car boat"));
            }
            finally
            {
                // Removes the whole PreviewTests key, the parent of the one created, so no test
                // state is left in the registry.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office Server\12.0\Search\Applications\PreviewTests");
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MostRelevantPageIsTheOneWithMostStemmedHits()
        {
            // Page 1 has no budget, page 2 has two hits ("budget", "Budget") and page 3 has one.
            // "budgets" is expected to stem to budget, so the most hits are on page 2.
            Assert.Equal(2, PreviewConsumptionManager.GetRelevantPage("report", 1, new List<string> { "budgets" }, PreviewConsumptionManager.StartPageType.MostRelevantPage));
            // In first-relevant mode, the first page with any hit is page 2.
            Assert.Equal(2, PreviewConsumptionManager.GetRelevantPage("report", 1, new List<string> { "budget" }, PreviewConsumptionManager.StartPageType.FirstRelevantPage));
            // The expected answer is page 1 even though page 2 begins with "The", so that word is
            // expected to count as no hit.
            Assert.Equal(1, PreviewConsumptionManager.GetRelevantPage("report", 1, new List<string> { "the" }, PreviewConsumptionManager.StartPageType.MostRelevantPage));
            // The quoted phrase occurs as adjacent words only on page 3, so that page wins even
            // though page 2 has more budget hits.
            Assert.Equal(3, PreviewConsumptionManager.GetRelevantPage("report", 1, new List<string> { "\"budget note\"" }, PreviewConsumptionManager.StartPageType.MostRelevantPage));
        }

        [Fact]
        public void AThumbnailAddressIsAnsweredAfterTheCacheHasDroppedIt()
        {
            const string resourcesUri = "http://127.0.0.1/resources/";
            // The second output is discarded. The returned address starts with the resources
            // prefix, and what follows it, URL-decoded, is the key passed to GetResource.
            string address = PreviewConsumptionManager.GetThumbnailForDocument("report", 1, resourcesUri, out _);
            Assert.Equal(IndexedPreviewProvider.Thumbnail,
                PreviewConsumptionManager.GetResource(HttpUtility.UrlDecode(address.Substring(resourcesUri.Length)), resourcesUri));
        }

        [Fact]
        public void HostedViewerServiceAnswersTheDocumentProfileStartingOnTheMostRelevantPage()
        {
            // A fixed loopback port; the host must be closed in finally so that the port is freed
            // for later tests.
            var host = new WebServiceHost(typeof(DocumentViewerService), new Uri("http://127.0.0.1:39472/dv"));
            host.Open();
            try
            {
                var client = new WebClient();
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The body's searchTerm is a JSON string that itself holds a JSON array, hence the
                // doubled escaping; the query string carries the document and paging options.
                var answer = client.UploadString("http://127.0.0.1:39472/dv/documentProfile/?callback=cb&documentPath=report&docIndex=1&pageIndex=1&startDocType=0&startPageType=2&keepStopwords=false",
                    "{\"searchTerm\":\"[\\\"budget\\\"]\"}");
                // The response is a JSON string whose content is a JSONP call wrapped in the
                // callback name, so it is deserialized once and then searched as text.
                var profile = new JavaScriptSerializer().Deserialize<string>(answer);
                Assert.StartsWith("cb(", profile);
                Assert.Contains("\"StartPageNumber\":2", profile);
                Assert.Contains("\"PageCount\":3", profile);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void HostedWorkspaceServiceListsTheNotebookPagesAsWorkspaceObjects()
        {
            var host = new WebServiceHost(typeof(WorkspaceService), new Uri("http://127.0.0.1:39471/ws"));
            host.Open();
            try
            {
                // An empty searchTerm is expected to list every workspace object.
                var listed = new WebClient().DownloadString("http://127.0.0.1:39471/ws/workspaceObjects/?searchTerm=");
                // Two passes: the body is a JSON string, and that string holds the JSON array of
                // workspace objects.
                var objects = new JavaScriptSerializer().Deserialize<WorkspaceObject[]>(new JavaScriptSerializer().Deserialize<string>(listed));
                Assert.Equal("2026/01/02 03:04:05", objects.Single().date);
                var page = new WorkspacePageValue(objects.Single().value);
                // The serialized value unpacks to document path, doc index, page number and
                // snippet id, which match NotebookClient's page with its page number 3 and snippet
                // id -1.
                Assert.Equal(new[] { "http://docs/a.docx", "1", "3", "-1" }, new[] { page.documentPath, page.docIndex, page.pageNumber, page.snippetDocumentId });
            }
            finally
            {
                host.Close();
            }
        }
    }
}
