/*
 * Runs the FAST-mode import end to end against a farm fixture: a crawled-document row and a file
 * in the transfer folder go in, and a stored preview plus a processed-document record come out.
 * FastModeFarm is built once for the test class through IClassFixture. It saves the search service
 * settings, registers this machine as the import server and adds an import rule. The test then
 * runs MonitoringService until the file reaches the source folder, stops it and runs the import.
 * Finally it checks the record, the preview page, the emptied source folder and the deleted
 * crawled-document row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using Rule = RallaRen.Library.Entities.Rule;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.MonitoringService;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using SmartPreview.Common.Security;
using Tests.Shared;
using Xunit;

namespace LongitudePrograms.Tests
{
    /// <summary>
    /// A FAST-mode farm: the search service saved as FAST with one transfer folder (as EditProfile saves it), this machine as
    /// the import server and one import rule into the preview database.
    /// </summary>
    public sealed class FastModeFarm : ImportServerInstallation
    {
        public FastModeFarm()
        {
            // The search service page (EditProfile, FAST) and the import servers page.
            var farm = FarmManager.GetFarm(ServerSettings.Current.Database);
            // The configuration is loaded in FAST mode before the SharePoint section's folder and
            // group are set.
            farm.LoadConfiguration(SearchServiceType.Fast);
            farm.Sharepoint.SharedFolder = new List<string> { Transfer };
            farm.Sharepoint.LongitudeAdministratorsGroup = "Longitude Administrators";
            // The local import server is registered under the loopback address. The current farm
            // is then reloaded so that later lookups see the saved changes.
            farm.AddServer(new LocalImportServerCreator("http://127.0.0.1/").CreateLocalImportServer());
            FarmManager.ReloadCurrentFarm();

            // One active rule pre-generates previews for any URL under the test's host into the
            // fixture's preview database.
            new ImportRuleService(new ImportRulesRepository(Configuration)).Save(new Rule { IsActive = true, Order = 1, Description = "Documents",
                Expression = "http://fast/*", Action = ActionType.PreGenerate, PreviewDatabaseId = PreviewDatabase.ID });
        }
    }

    public class FastModeImportTests : IClassFixture<FastModeFarm>
    {
        private readonly FastModeFarm m_Farm;

        public FastModeImportTests(FastModeFarm farm) => m_Farm = farm;

        [Fact]
        public void DocumentInATransferFolderEndsAsAStoredPreviewWithItsProcessedRecord()
        {
            const string url = "http://fast/docs/plan.txt", text = "The project plan was approved.";
            // The file name starts with the row's session number and braced identifier, which is
            // how the pending file is matched with the row.
            string id = "{" + Guid.NewGuid() + "}", name = "4-" + id + "-plan.txt";
            // The FAST pipeline's crawled-document record. Its writer (RallaRen.FastProxyService's IDataAccessService.SaveCrawledDocumentMetadata)
            // is not in the build, so the test writes the row as that writer would.
            using (var connection = new SqlConnection(m_Farm.Configuration.GetConnectionString()))
            using (var insert = new SqlCommand("INSERT INTO dbo.CrawledDocument (LongitudeIdentifier, SessionId, Path, Size, ContentSource, ContentType, ContentClass, LastModifiedTime) " +
                "VALUES (@id, 4, @path, @size, 'Documents', 'text/plain', 'STS_ListItem_DocumentLibrary', @modified)", connection))
            {
                insert.Parameters.AddWithValue("@id", id);
                insert.Parameters.AddWithValue("@path", url);
                // Size is the text's length, which equals its byte count because the text is plain
                // ASCII.
                insert.Parameters.AddWithValue("@size", (long)text.Length);
                insert.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                connection.Open();
                insert.ExecuteNonQuery();
            }
            // The file goes into a session4 subfolder of the transfer folder.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(m_Farm.Transfer, "session4")).FullName, name), text);

            var service = new MonitoringService();
            service.Start();
            // Polls every 100 ms for at most 300 tries, about 30 seconds, until the monitoring
            // service has moved the file into the source folder. The test continues whether or not
            // the file arrived.
            for (int i = 0; i < 300 && !File.Exists(Path.Combine(m_Farm.Source, name)); i++) Thread.Sleep(100);
            service.Halt();
            m_Farm.RunImport();

            var record = new DocumentService(new ProcessedDocumentsRepository(m_Farm.Configuration, new SmartPreviewsLogManager())).GetProcessedDocument(url);
            Assert.Equal(m_Farm.PreviewDatabase.ID, record.ContentSourceId);
            // Page 1 of the stored preview is fetched, and its page XML is deserialized to text to
            // check that the document's words reached it.
            var page = new PreviewStorageFactory(new SmartPreviewsLogManager()).GetInstance(m_Farm.PreviewDatabase.ConnectionString).GetDocumentPage(record.PreviewId.Value, 1, 1, new string[0]);
            Assert.Contains("plan", PageXmlSerializer.Deserialize(page.PageXml));
            // The source folder is expected to be empty once the import has processed the file.
            Assert.Empty(Directory.GetFiles(m_Farm.Source));
            // The importer deletes the crawled document's record once it is processed (sp_DeleteCrawledDocument).
            using (var connection = new SqlConnection(m_Farm.Configuration.GetConnectionString()))
            using (var count = new SqlCommand("SELECT COUNT(*) FROM dbo.CrawledDocument WHERE LongitudeIdentifier = @id", connection))
            {
                count.Parameters.AddWithValue("@id", id);
                connection.Open();
                Assert.Equal(0, (int)count.ExecuteScalar());
            }
        }
    }
}
