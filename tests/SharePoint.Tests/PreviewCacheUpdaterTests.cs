/*
 * Tests the preview cache updater in two steps: the search lookup that maps file paths to crawl
 * URLs, and the batch run that rewrites stored document addresses. The class fixture provides a
 * SQL Server data source shared by this class's tests. The second test copies the updater's
 * config, points it at that database and runs the updater in its own AppDomain. There it indexes
 * the stored path and runs the batch, and the main domain then reads the processed-document record
 * and the preview container back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.PreviewCacheUpdater;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using Tests.Shared;
using Xunit;

namespace SharePoint.Tests
{
    public class PreviewCacheUpdaterTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn m_Sql;

        public PreviewCacheUpdaterTests(SqlServerStandIn sql) => m_Sql = sql;

        [Fact]
        public void PathsFoundBySearchMapToTheirCrawlUrl()
        {
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            webApp.Sites.Add("http://cache-updater");
            var index = SearchServiceApplicationProxy.GetProxy(null).Index;
            // This path has an empty crawl URL and the c path has no index row. Both are left out
            // of the result.
            index.Add(new Dictionary<string, object> { { "Path", @"\\files\a.docx" }, { "ESCBASECRAWLURL", "spworks://files/a.docx" } });
            index.Add(new Dictionary<string, object> { { "Path", @"\\files\b.docx" }, { "ESCBASECRAWLURL", "" } });

            // A short query limit splits the three paths over several queries.
            var found = SharePointProvider.RunQuery("http://cache-updater/", new List<string> { @"\\files\b.docx", @"\\files\c.docx", @"\\files\a.docx" }, 40, "Path", "ESCBASECRAWLURL");

            // Keys are the Path values searched for, and values their crawl URLs. Only a non-empty
            // crawl URL is mapped.
            Assert.Equal(new Dictionary<string, string> { { @"\\files\a.docx", "spworks://files/a.docx" } }, found);
        }

        [Fact]
        public void StoredAddressesAreRewrittenToTheCrawlUrlThatSearchGives()
        {
            // Gives a preview held in the fixture's database, with its connection strings, preview
            // id and stored document URI used below.
            var preview = new StoredPreview(m_Sql.DataSource, "Minutes of the board meeting.");
            // The program's own settings (its App.config), pointed at the stand-in's databases. The mapping table keeps the
            // preview databases' connection strings encrypted, so the command setting names the preview database.
            var config = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaRen.PreviewCacheUpdater.exe.config"));
            // The map holds the value attribute objects themselves, so setting Value edits the
            // loaded XML before it is saved.
            var settings = config.Root.Element("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key"), e => e.Attribute("value"));
            settings["DBConnectionString"].Value = preview.Configuration;
            // Every mapped content source thus resolves to the one preview database.
            settings["GetConnectionStringsForPreviewCacheTablesCommand"].Value = $"SELECT ContentSourceId, N'{preview.Preview}' FROM dbo.ContentSourcePreviewMapping";
            // This matches the site the callback creates inside the updater domain.
            settings["SharePointSiteAddress"].Value = "http://search/";
            // A unique temp copy, so the shipped config stays unchanged. It is deleted in the
            // finally block.
            string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            config.Save(configFile);
            var domain = AppDomain.CreateDomain("updater", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            try
            {
                // The stored document URI crosses into the other domain as AppDomain data. The
                // callback uses it as the Path of its index row.
                domain.SetData("path", preview.DocumentUri);
                domain.DoCallBack(UpdateWithTheCrawlUrlInTheSearchIndex);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(configFile);
            }

            // This must equal the ESCBASECRAWLURL the callback indexed.
            const string crawlUrl = "spworks://files/minutes.txt";
            // Read in this domain after the batch: the processed document is now found under the
            // crawl URL with the same preview id.
            var document = new ProcessedDocumentsRepository(new SimpleConnectionStringProvider(preview.Configuration), new SmartPreviewsLogManager()).GetProcessedDocument(crawlUrl);
            Assert.Equal(preview.PreviewId, document.PreviewId);
            // The preview container's own DocumentUri has been rewritten as well.
            Assert.Equal(crawlUrl, new PreviewStorageFactory(new SmartPreviewsLogManager()).GetInstance(preview.Preview).GetDocumentContainer(preview.PreviewId).DocumentUri);
        }

        /// <summary>
        /// Runs in the updater domain, so the batch reads its settings from the edited config copy.
        /// </summary>
        private static void UpdateWithTheCrawlUrlInTheSearchIndex()
        {
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            webApp.Sites.Add("http://search");
            SearchServiceApplicationProxy.GetProxy(null).Index.Add(new Dictionary<string, object>
            {
                { "Path", AppDomain.CurrentDomain.GetData("path") }, { "ESCBASECRAWLURL", "spworks://files/minutes.txt" }
            });
            BatchExecutor.ExecuteInBatches();
        }
    }
}
