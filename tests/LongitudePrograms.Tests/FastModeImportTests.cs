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
    /// A FAST-mode farm on the SQL Server stand-in: the databases made by DatabaseCreationHelper, the import server's
    /// registry value and Conf/Configuration.xml, the search service saved as FAST with one transfer folder (as EditProfile
    /// saves it), this machine as the import server and one import rule into the preview database.
    /// </summary>
    public sealed class FastModeFarm : IDisposable
    {
        private const string Key = @"Software\Rennetec RallaRen\Smart Previews Import Server";
        public readonly SqlServerStandIn Sql = new SqlServerStandIn();
        public readonly string Install = Path.Combine(Path.GetTempPath(), "fmf-" + Guid.NewGuid().ToString("N"));
        public readonly string Source, Transfer;
        public readonly SimpleConnectionStringProvider Configuration;
        public readonly PreviewDatabase PreviewDatabase;
        private readonly object m_Installed;

        public FastModeFarm()
        {
            Configuration = new SimpleConnectionStringProvider(Sql.ConnectionString("LongitudeConfiguration"));
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(Configuration.GetConnectionString(), Sql.ConnectionString("LongitudeUserProfiles"),
                Sql.ConnectionString("LongitudePreviews"), "Documents");

            Source = Directory.CreateDirectory(Path.Combine(Install, "Incoming")).FullName;
            Transfer = Directory.CreateDirectory(Path.Combine(Install, "Transfer")).FullName;
            Directory.CreateDirectory(Path.Combine(Install, "Log"));
            File.Copy(SqlServerStandIn.Repo + "033_RallaRen/Logging.config", Path.Combine(Directory.CreateDirectory(Path.Combine(Install, "WebAdmin")).FullName, "Logging.config"));
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Install, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString>" +
                SecurityElement.Escape(SingleServerEncryptor.Encrypt(Configuration.GetConnectionString())) + "</ConnectionString></Database>\n" +
                "<ImportProcess><ImportSourceDirectory>" + Source + "</ImportSourceDirectory><ImportTemporaryDirectory>" + Directory.CreateDirectory(Path.Combine(Install, "Temp")).FullName +
                "</ImportTemporaryDirectory></ImportProcess></Configuration>");
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
            {
                m_Installed = key.GetValue("Install");
                key.SetValue("Install", Install);
            }
            ServerSettings.Reset();

            // The search service page (EditProfile, FAST) and the import servers page.
            var farm = FarmManager.GetFarm(ServerSettings.Current.Database);
            farm.LoadConfiguration(SearchServiceType.Fast);
            farm.Sharepoint.SharedFolder = new List<string> { Transfer };
            farm.Sharepoint.LongitudeAdministratorsGroup = "Longitude Administrators";
            farm.AddServer(new LocalImportServerCreator("http://127.0.0.1/").CreateLocalImportServer());
            FarmManager.ReloadCurrentFarm();

            PreviewDatabase = new PreviewDatabasesRepository(Configuration).GetAll().Single();
            new ImportRuleService(new ImportRulesRepository(Configuration)).Save(new Rule { IsActive = true, Order = 1, Description = "Documents",
                Expression = "http://fast/*", Action = ActionType.PreGenerate, PreviewDatabaseId = PreviewDatabase.ID });
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
                if (m_Installed == null) key.DeleteValue("Install", false); else key.SetValue("Install", m_Installed);
            ServerSettings.Reset();
            Sql.Dispose();
            Directory.Delete(Install, true);
        }
    }

    public class FastModeImportTests : IClassFixture<FastModeFarm>
    {
        private readonly FastModeFarm m_Farm;

        public FastModeImportTests(FastModeFarm farm) => m_Farm = farm;

        private class MonitoringService : SPSMonitoringService
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }

        [Fact]
        public void DocumentInATransferFolderEndsAsAStoredPreviewWithItsProcessedRecord()
        {
            const string url = "http://fast/docs/plan.txt", text = "The project plan was approved.";
            string id = "{" + Guid.NewGuid() + "}", name = "4-" + id + "-plan.txt";
            // The FAST pipeline's crawled-document record. Its writer (027's IDataAccessService.SaveCrawledDocumentMetadata)
            // is not in the build, so the test writes the row as that writer would.
            using (var connection = new SqlConnection(m_Farm.Configuration.GetConnectionString()))
            using (var insert = new SqlCommand("INSERT INTO dbo.CrawledDocument (LongitudeIdentifier, SessionId, Path, Size, ContentSource, ContentType, ContentClass, LastModifiedTime) " +
                "VALUES (@id, 4, @path, @size, 'Documents', 'text/plain', 'STS_ListItem_DocumentLibrary', @modified)", connection))
            {
                insert.Parameters.AddWithValue("@id", id);
                insert.Parameters.AddWithValue("@path", url);
                insert.Parameters.AddWithValue("@size", (long)text.Length);
                insert.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                connection.Open();
                insert.ExecuteNonQuery();
            }
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(m_Farm.Transfer, "session4")).FullName, name), text);

            var service = new MonitoringService();
            service.Start();
            for (int i = 0; i < 300 && !File.Exists(Path.Combine(m_Farm.Source, name)); i++) Thread.Sleep(100);
            service.Halt();
            var info = new ProcessStartInfo("mono", "Import.exe") { WorkingDirectory = SqlServerStandIn.Repo + "087_Import/bin/Debug/net48", UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var import = Process.Start(info))
                Assert.True(import.WaitForExit(180000) && import.ExitCode == 0, string.Join("\n", Directory.GetFiles(Path.Combine(m_Farm.Install, "Log")).Select(File.ReadAllText)));

            var record = new DocumentService(new ProcessedDocumentsRepository(m_Farm.Configuration, new SmartPreviewsLogManager())).GetProcessedDocument(url);
            Assert.Equal(m_Farm.PreviewDatabase.ID, record.ContentSourceId);
            var page = new PreviewStorageFactory(new SmartPreviewsLogManager()).GetInstance(m_Farm.PreviewDatabase.ConnectionString).GetDocumentPage(record.PreviewId.Value, 1, 1, new string[0]);
            Assert.Contains("plan", PageXmlSerializer.Deserialize(page.PageXml));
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
