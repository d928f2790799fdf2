/*
 * Builds an import server installation in a temporary folder and an SSA-mode farm on top of it,
 * then runs the built Import.exe and the monitoring service and checks their effects.
 * ImportServerInstallation creates the databases, folders, Configuration.xml and registry value.
 * ImportServerFarm adds a crawled index of three documents, the farm's search settings and two
 * import rules. The farm is an xUnit class fixture, so the four tests share one installation, and
 * its Dispose restores the registry value and deletes the folder after them. Each
 * RunImport(document) call drops one crawled document's file into Source and waits for Import.exe
 * to exit with code 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Win32;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using Rule = RallaRen.Library.Entities.Rule;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.LogParsing;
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
    /// An import server installed as the web administration sets it up: the databases made by DatabaseCreationHelper with the
    /// shipped scripts, the server's registry value and Conf/Configuration.xml naming the configuration database, and the
    /// installed web administration's log settings. Each search mode's farm adds its search settings and import rules.
    /// </summary>
    public abstract class ImportServerInstallation : IDisposable
    {
        /// <summary>
        /// The subkey under HKEY_LOCAL_MACHINE whose Install value the constructor points at the
        /// temporary folder.
        /// </summary>
        private const string Key = @"Software\Rennetec RallaRen\Smart Previews Import Server";
        /// <summary>
        /// This installation owns its SQL server and disposes it in Dispose.
        /// </summary>
        public readonly SqlServerStandIn Sql = new SqlServerStandIn();
        public readonly string Install = Path.Combine(Path.GetTempPath(), "isf-" + Guid.NewGuid().ToString("N"));
        public readonly string Source, Transfer;
        public readonly SimpleConnectionStringProvider Configuration;
        public readonly PreviewDatabase PreviewDatabase;
        /// <summary>
        /// The Install value from before this fixture set its own. Null means the value did not
        /// exist, and Dispose then deletes it instead of restoring it.
        /// </summary>
        private readonly object m_Installed;

        protected ImportServerInstallation()
        {
            Configuration = new SimpleConnectionStringProvider(Sql.ConnectionString("LongitudeConfiguration"));
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(Configuration.GetConnectionString(), Sql.ConnectionString("LongitudeUserProfiles"),
                Sql.ConnectionString("LongitudePreviews"), "Documents");
            // Single throws unless the database creation above registered exactly one preview
            // database. Its ID is used by the import rule and by the first test's assertion.
            PreviewDatabase = new PreviewDatabasesRepository(Configuration).GetAll().Single();

            // Source is the folder the import reads its work from, and Transfer is the farm's
            // shared folder. Log is where RunImport collects files for its failure message.
            Source = Directory.CreateDirectory(Path.Combine(Install, "Incoming")).FullName;
            Transfer = Directory.CreateDirectory(Path.Combine(Install, "Transfer")).FullName;
            Directory.CreateDirectory(Path.Combine(Install, "Log"));
            // The installed web administration's log settings, where the farm reads the server's log level.
            File.Copy(SqlServerStandIn.Repo + "RallaRen.Longitude.WebAdmin/Logging.config", Path.Combine(Directory.CreateDirectory(Path.Combine(Install, "WebAdmin")).FullName, "Logging.config"));
            // Configuration.xml holds the connection string, encrypted and then XML-escaped so it
            // is valid element text. It also names Source as the import source and creates Temp
            // inline as the temporary directory.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Install, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString>" +
                SecurityElement.Escape(SingleServerEncryptor.Encrypt(Configuration.GetConnectionString())) + "</ConnectionString></Database>\n" +
                "<ImportProcess><ImportSourceDirectory>" + Source + "</ImportSourceDirectory><ImportTemporaryDirectory>" + Directory.CreateDirectory(Path.Combine(Install, "Temp")).FullName +
                "</ImportTemporaryDirectory></ImportProcess></Configuration>");
            // The using block disposes the registry key handle once the value is saved and
            // replaced.
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
            {
                m_Installed = key.GetValue("Install");
                key.SetValue("Install", Install);
            }
            // Called after the registry value changes, and again in Dispose after it is restored.
            // ServerSettings.Current is used later by the farm and by the log provider.
            ServerSettings.Reset();
        }

        /// <summary>Runs the server as the README does, to its end.</summary>
        public void RunImport()
        {
            // Runs Import.exe from its own build output folder through mono, with the same path
            // mapping as the service test.
            var info = new ProcessStartInfo("mono", "Import.exe") { WorkingDirectory = SqlServerStandIn.Repo + "Import/bin/Debug/net48", UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var import = Process.Start(info))
            {
                // Waits at most 180000 ms, which is three minutes, and kills a process that has
                // not exited.
                bool exited = import.WaitForExit(180000);
                if (!exited) import.Kill();
                // The && short-circuits, so ExitCode is never read for a process that was killed.
                // On failure, the message joins the contents of every log file.
                Assert.True(exited && import.ExitCode == 0, string.Join("\n", Directory.GetFiles(Path.Combine(Install, "Log")).Select(File.ReadAllText)));
            }
        }

        /// <summary>
        /// Undoes the constructor's steps: the registry value, the settings, the SQL server, then
        /// the folder. DeleteValue with false does not throw when the value is absent.
        /// </summary>
        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
                if (m_Installed == null) key.DeleteValue("Install", false); else key.SetValue("Install", m_Installed);
            ServerSettings.Reset();
            Sql.Dispose();
            Directory.Delete(Install, true);
        }
    }

    /// <summary>The monitoring service, started and stopped as the service control manager does.</summary>
    internal class MonitoringService : SPSMonitoringService
    {
        /// <summary>
        /// Exposes the base class's OnStart and OnStop so a test can start and stop the service
        /// in-process. Start passes no arguments.
        /// </summary>
        public void Start() => OnStart(new string[0]);
        public void Halt() => OnStop();
    }

    /// <summary>
    /// An SSA-mode farm: the search service application's settings (its databases made by the SharePoint stand-in from its
    /// crawled index), this machine as the farm's import server, and two import rules.
    /// </summary>
    public sealed class ImportServerFarm : ImportServerInstallation
    {
        /// <summary>
        /// Each document meets a different case. Report matches only the Documents rule. Salary
        /// matches the Private exclusion. Broken has a .docx name but plain-text content.
        /// </summary>
        public readonly Crawled Report = new Crawled("http://sp/docs/report.txt", "The quarterly budget was approved.");
        public readonly Crawled Salary = new Crawled("http://sp/private/salary.txt", "Salaries of the board.");
        public readonly Crawled Broken = new Crawled("http://sp/docs/broken.docx", "Not a Word document.");

        public sealed class Crawled
        {
            public readonly string Url, Text, FileName;
            /// <summary>
            /// A new Id is drawn for each instance, so every fixture run gets fresh identifiers.
            /// </summary>
            public readonly Guid Id = Guid.NewGuid();

            public Crawled(string url, string text)
            {
                Url = url;
                Text = text;
                // For Report the name is "7-{<Id>}-report.txt". The 7 and the braced Id match the
                // SessionIdentifier and LongitudeIdentifier stored in the index below.
                FileName = "7-{" + Id + "}-" + url.Substring(url.LastIndexOf('/') + 1);
            }
        }

        public ImportServerFarm()
        {
            // SharePoint's crawl of the documents, in its search service application's databases.
            var search = SearchServiceApplicationProxy.GetProxy(null);
            // Clearing first leaves exactly these three documents in the index.
            search.Index.Clear();
            foreach (var document in new[] { Report, Salary, Broken })
                search.Index.Add(new Dictionary<string, object> { { "Path", document.Url }, { "LongitudeIdentifier", "{" + document.Id + "}" }, { "SessionIdentifier", 7 },
                    { "Size", document.Text.Length }, { "LastModifiedTime", DateTime.UtcNow }, { "LngContentType", "text/plain" }, { "LngContentClass", "STS_ListItem_DocumentLibrary" } });
            // Creates the SearchAdmin and SearchPropertyStore databases through the master
            // connection. The next lines name the same two databases in the farm's settings.
            search.CreateSearchDatabases(Sql.ConnectionString("master"), "SearchAdmin", "SearchPropertyStore");

            // The search service page (EditProfile) and the import servers page.
            var farm = FarmManager.GetFarm(ServerSettings.Current.Database);
            // Loads the farm in SSA mode, so the next line can cast its Sharepoint section to
            // SsaConfigurationSection.
            farm.LoadConfiguration(SearchServiceType.Ssa);
            ((SsaConfigurationSection)farm.Sharepoint).SetSsaDbSettings(Sql.DataSource, "SearchAdmin", "SearchPropertyStore");
            // Transfer becomes the farm's only shared folder. The monitoring test copies from it.
            farm.Sharepoint.SharedFolder = new List<string> { Transfer };
            farm.Sharepoint.LongitudeAdministratorsGroup = "Longitude Administrators";
            // Registers this machine, at the loopback URL, as the farm's import server.
            farm.AddServer(new LocalImportServerCreator("http://127.0.0.1/").CreateLocalImportServer());

            // The import rules page: private documents are excluded, the others previewed into the preview database.
            var rules = new ImportRuleService(new ImportRulesRepository(Configuration));
            // Salary's URL matches both rules. The exclusion test expects it excluded, which shows
            // the Order 1 rule decides before the Order 2 catch-all.
            rules.Save(new Rule { IsActive = true, Order = 1, Description = "Private", Expression = "http://sp/private/*", Action = ActionType.Exclude });
            // Documents that are not excluded are previewed into the single preview database found
            // in the constructor.
            rules.Save(new Rule { IsActive = true, Order = 2, Description = "Documents", Expression = "http://sp/*", Action = ActionType.PreGenerate, PreviewDatabaseId = PreviewDatabase.ID });
        }

        /// <summary>Puts the crawled document where the server picks up work and runs the server.</summary>
        public void RunImport(Crawled document)
        {
            // The file's content is the document's text, and its name follows the FileName format
            // the index entries match.
            File.WriteAllText(Path.Combine(Source, document.FileName), document.Text);
            RunImport();
        }
    }

    /// <summary>
    /// All tests share one ImportServerFarm. The assembly attribute in
    /// PreviewCheckerDatabaseTests.cs disables parallel runs, so they never touch the installation
    /// at the same time.
    /// </summary>
    public class ImportServerFarmTests : IClassFixture<ImportServerFarm>
    {
        private readonly ImportServerFarm m_Farm;

        public ImportServerFarmTests(ImportServerFarm farm) => m_Farm = farm;

        [Fact]
        public void ImportServerStoresTheCrawledDocumentsPreviewAndItsProcessedRecord()
        {
            m_Farm.RunImport(m_Farm.Report);

            // Looks up the processed record by the document's URL. Its ContentSourceId must name
            // the preview database that rule 2 chose.
            var record = new DocumentService(new ProcessedDocumentsRepository(m_Farm.Configuration, new SmartPreviewsLogManager())).GetProcessedDocument(m_Farm.Report.Url);
            Assert.Equal(m_Farm.PreviewDatabase.ID, record.ContentSourceId);
            // Reads page 1 of the stored preview. PreviewId.Value throws if the record has no
            // preview.
            var page = new PreviewStorageFactory(new SmartPreviewsLogManager()).GetInstance(m_Farm.PreviewDatabase.ConnectionString).GetDocumentPage(record.PreviewId.Value, 1, 1, new string[0]);
            Assert.Contains("budget", PageXmlSerializer.Deserialize(page.PageXml));
            // An empty Source shows the import consumed the dropped file. The monitoring test
            // deletes its copy from Source so this check can hold.
            Assert.Empty(Directory.GetFiles(m_Farm.Source));
        }

        [Fact]
        public void DocumentThatAnImportRuleExcludesIsRecordedAsExcluded()
        {
            m_Farm.RunImport(m_Farm.Salary);

            // An excluded document gets no processed record.
            Assert.Null(new DocumentService(new ProcessedDocumentsRepository(m_Farm.Configuration, new SmartPreviewsLogManager())).GetProcessedDocument(m_Farm.Salary.Url));
            // The statistics report's last table lists the documents that were not imported.
            using (var report = new DocumentStatisticsService(new DocumentStatisticsRepository(m_Farm.Configuration)).GetDataReaderForReport(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)).DataReader)
            {
                // Five NextResult calls move from the first result set to the sixth, the report's
                // table of documents that were not imported.
                for (int table = 1; table < 6; table++) report.NextResult();
                var failed = new DataTable();
                failed.Load(report);
                // Single fails unless exactly one row has Salary's URL.
                var row = failed.Rows.Cast<DataRow>().Single(r => (string)r["URI"] == m_Farm.Salary.Url);
                Assert.Equal((int)ProcessedFileStatus.FilterRuleFailed, row["FailureType"]);
                Assert.Equal("Document 'http://sp/private/salary.txt' was excluded by rule 'Private'", row["Error"]);
            }
        }

        /// <summary>
        /// A cache that stores nothing and always misses, so each summary is computed from the log
        /// file itself.
        /// </summary>
        private class LogSummaries : ILogSummaryCache
        {
            public void AddLogSummary(string filePath, LogSummary logSummary) { }
            public LogSummary GetLogSummary(string filePath) => null;
        }

        [Fact]
        public void DocumentThatFailsConversionIsKeptByItsFailureTypeAndCountedInTheImportLog()
        {
            m_Farm.RunImport(m_Farm.Broken);

            // The failures manager's folder (FailedFilesFolder, ..\Failed from the program's folder), by FailureTypes.xml's type.
            var stored = Directory.GetFiles(SqlServerStandIn.Repo + "Import/bin/Debug/Failed/OtherError", "*" + m_Farm.Broken.Id.ToString().ToUpper() + "*");
            // Deletes the found files before asserting, so they are removed whether or not the
            // assertion passes. The array still holds their paths.
            stored.ToList().ForEach(File.Delete);
            Assert.Contains(stored, f => f.EndsWith(".docx"));
            // The day's Conversion log in the server's log folder, as the web administration's access logs read it.
            var logs = new ImportLogFileProvider(ServerSettings.Current);
            // The day's log date must be among the five latest.
            Assert.Contains(DateTime.Today, logs.GetLatestLogDates(5));
            // Computes the day's summary from the log through the no-op cache and expects one
            // failed document.
            Assert.Equal(1, LogSummaryCalculator.GetLogSummary(DateTime.Today, logs, new LogSummaries()).FailedDocsCount);
            // The log must not report a problem with the failure types file.
            Assert.DoesNotContain("Failure types file", File.ReadAllText(logs.GetLogFilePath(DateTime.Today)));
        }

        [Fact]
        public void MonitoringServiceCopiesTheTransferFoldersOfItsFarmToTheImportFolder()
        {
            // A session subfolder in the farm's Transfer folder holding one file.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(m_Farm.Transfer, "session1")).FullName, "a.docx"), "content");
            // Settings and farm are reloaded so the service sees the installation's current
            // registry value and farm configuration.
            ServerSettings.Reset();
            FarmManager.ReloadCurrentFarm();
            var service = new MonitoringService();

            service.Start();
            string copy = Path.Combine(m_Farm.Source, "a.docx");
            // Polls every 100 ms for at most 300 rounds, which is 30 seconds, until the copy
            // appears in Source.
            for (int i = 0; i < 300 && !File.Exists(copy); i++) Thread.Sleep(100);
            // Stops the service before asserting, so it is halted even when the assertion fails.
            service.Halt();

            Assert.Equal("content", File.ReadAllText(copy));
            // Leaves Source empty for the other tests.
            File.Delete(copy);
        }
    }
}
