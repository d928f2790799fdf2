/*
 * Runs several services end to end on real folders under a temporary directory, with recording
 * implementations of their interfaces. xUnit creates one instance per test, so every test gets a
 * fresh directory, and Dispose deletes it recursively. Tests with background work poll through
 * WaitFor, stop the service and then assert. The registry test puts back the value it changed
 * before it asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Contracts.Tests;
using Microsoft.Win32;
using RallaRen.CewsFileFilter.FileFilters;
using RallaRen.FastProxyService.FileFilters;
using RallaRen.FastProxyService.FileMonitor;
using RallaRen.FastProxyService.Router;
using RallaRen.FastProxyService.Router.Interfaces;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Library.ImportRules;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.Import;
using RallaRen.Longitude.MonitoringService.Business;
using RallaRen.Longitude.MonitoringService.Business.FileShareImpl;
using RallaRen.Longitude.PreviewChecker.BLL;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using DocumentStatus = RallaRen.Longitude.PreviewChecker.BLL.Entities.DocumentStatus;
using RallaRen.Longitude.SharepointProvider;
using Xunit;

namespace LongitudePrograms.Tests
{
    public class ProgramsTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps concurrent runs apart.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lp-" + Guid.NewGuid().ToString("N"));

        public ProgramsTests() => Directory.CreateDirectory(m_Dir);

        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// Creates the folder and any missing parents, then returns its full path; for an existing
        /// folder it just returns the path.
        /// </summary>
        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(m_Dir, name)).FullName;

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 300 tries, about 30 seconds, and returns quietly on
            // timeout, so the assertions that follow report the failure.
            for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void ImportServerHandsTheSourceFolderFilesToTheImporter()
        {
            var source = Dir("Source");
            // The name has the form number-{GUID}-title, with the nonzero number and real GUID
            // that the next test shows a batch needs.
            var document = Path.Combine(source, "12-{" + Guid.NewGuid() + "}-report.docx");
            File.WriteAllText(document, "x");
            File.WriteAllText(Path.Combine(source, "junk.txt"), "x");
            var importer = new RecordingImporter();

            var code = new ImporterApplication(new PendingFilesProvider(new System.Diagnostics.TraceSwitch("t", "t")), importer, source).Start();

            Assert.Equal(ImporterApplication.AppErrorCode.NoError, code);
            // Only the well-formed document reaches the importer, and the file whose name fits no
            // pattern is deleted from the source folder.
            Assert.Equal(new[] { document }, importer.Imported);
            Assert.False(File.Exists(Path.Combine(source, "junk.txt")));
        }

        [Fact]
        public void ImportServerSkipsFilesWhoseNamesGiveNoBatch()
        {
            var source = Dir("Source");
            // session 0, and a document id that is no GUID: neither starts a batch
            File.WriteAllText(Path.Combine(source, "0-{" + Guid.NewGuid() + "}-draft.docx"), "x");
            File.WriteAllText(Path.Combine(source, "11-{12345678-abcd-efgh-ijkl-123456789012}-notes.docx"), "x");
            var document = Path.Combine(source, "12-{" + Guid.NewGuid() + "}-report.docx");
            File.WriteAllText(document, "x");
            var importer = new RecordingImporter();

            // Start runs on a task with a 60 second limit, so a server that waits forever on the
            // unusable names fails the test instead of blocking the run.
            var start = Task.Run(() => new ImporterApplication(new PendingFilesProvider(new System.Diagnostics.TraceSwitch("t", "t")), importer, source).Start());

            Assert.True(start.Wait(TimeSpan.FromSeconds(60)), "the import server hangs");
            Assert.Equal(ImporterApplication.AppErrorCode.NoError, start.Result);
            Assert.Equal(new[] { document }, importer.Imported);
        }

        [Fact]
        public void FastProxyRoutesAMatchingDocumentAndFiltersOutTheOther()
        {
            var incoming = Dir("FastIn");
            var output = Dir("FastOut");
            var rules = new MemoryRules();
            rules.Save(new Rule { IsActive = true, Expression = "http://sp/keep/*", Action = ActionType.PreGenerate });
            var ruleProcessor = new RuleProcessor(new ImportRuleService(rules), null, null, null, new FilterSettingsService(new MemoryFilterSettings()));
            var deletes = new RecordingDeletes();
            var processor = new FastFileProcessor(incoming, TimeSpan.FromMilliseconds(200), 1,
                new FileFilterFactory(new IFileFilter[] { new ImportRulesFilter(ruleProcessor, null) }), 100, deletes,
                new FastOutputRouter(new IRouterRule[0]) { OutputFolder = output }, 50);
            // Each input holds the document's URL, its bytes in base64 and its file extension as
            // crawled properties.
            File.WriteAllText(Path.Combine(incoming, "keep.in"), FastXml("http://sp/keep/a.docx"));
            File.WriteAllText(Path.Combine(incoming, "drop.in"), FastXml("http://sp/other/b.docx"));

            processor.Start();
            // The processor consumes inputs in the background, so an empty incoming folder means
            // both were handled.
            WaitFor(() => Directory.GetFiles(incoming).Length == 0);
            processor.Stop();

            // The kept document is written as the decoded data bytes under a name ending in
            // keep.docx.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Directory.GetFiles(output).Single(f => f.EndsWith("keep.docx"))));
            // The filtered document gets no output file; instead its URL goes to the delete
            // service.
            Assert.Equal(new[] { "http://sp/other/b.docx" }, deletes.Deleted);
        }

        private static string FastXml(string url) =>
            "<Document><CrawledProperty propertySet=\"11280615-f653-448f-8ed8-2915008789f2\" propertyName=\"url\">" + url +
            "</CrawledProperty><CrawledProperty propertySet=\"11280615-f653-448f-8ed8-2915008789f2\" propertyName=\"data\">" +
            Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "</CrawledProperty><CrawledProperty propertySet=\"0b63e343-9ccc-11d0-bcdb-00805fccce04\" " +
            "propertyName=\"FileExtension\">docx</CrawledProperty></Document>";

        [Fact]
        public void MonitoringServiceKeepsAFileWhoseCopyFailedAndCopiesItLater()
        {
            var session = Dir("Transfer/session1");
            var target = Dir("Source");
            File.WriteAllText(Path.Combine(session, "a.docx"), "content");
            // The monitor watches Transfer, the parent of the session folder, and copies into
            // Source through FirstCopyFails.
            var monitor = new FileMonitor(new[] { Path.GetDirectoryName(session) }, target, "", null, TimeSpan.FromHours(1), 1000, 0,
                TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1), new FirstCopyFails(), 1, 100, 0, target, 1, 95);

            string copy = Path.Combine(target, "a.docx");
            // The copy appears only if a later attempt succeeds after the failed first one.
            WaitFor(() => File.Exists(copy));
            monitor.Stop();

            Assert.Equal("content", File.ReadAllText(copy));
        }

        /// <summary>The file system of the service, whose first copy fails as on a share that is briefly unreachable.</summary>
        private class FirstCopyFails : RemoteFileSystem, IFileSystem
        {
            /// <summary>
            /// Counts CopyFile calls; Interlocked keeps the count exact if calls come from several
            /// threads.
            /// </summary>
            private int m_Copies;

            /// <summary>
            /// Because the class names IFileSystem again, calls through that interface reach this
            /// method, while calls through a RemoteFileSystem reference still reach the base
            /// method.
            /// </summary>
            public new void CopyFile(string sourceFile, string targetFile)
            {
                // Only call 1 throws; every later call copies through the base class.
                if (Interlocked.Increment(ref m_Copies) == 1) throw new IOException("The network path was not found.");
                base.CopyFile(sourceFile, targetFile);
            }
        }

        [Fact]
        public void PreviewCheckerFindsADocumentWaitingInTheTempFolder()
        {
            var temp = Dir("Install/Temp");
            Dir("Install/Log");
            // The configuration sets the import source to the test directory, the metadata
            // extension to xml and the temporary folder to Install/Temp, where 1.xml is written.
            File.WriteAllText(Path.Combine(Dir("Install/Conf"), "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString /></Database>\n" +
                "<ImportProcess><ImportSourceDirectory>" + m_Dir + "</ImportSourceDirectory><ImportMetadataFileExtension>xml</ImportMetadataFileExtension>" +
                "<ImportTemporaryDirectory>" + temp + "</ImportTemporaryDirectory></ImportProcess></Configuration>");
            var key = Registry.LocalMachine.CreateSubKey(@"Software\Rennetec RallaRen\Smart Previews Import Server");
            var installed = key.GetValue("Install");
            // Points the install value at the test's Install folder so that this configuration is
            // the one read; the old value is kept for restoring.
            key.SetValue("Install", Path.Combine(m_Dir, "Install"));
            // The metadata names the same URL the search asks for.
            File.WriteAllText(Path.Combine(temp, "1.xml"), "<Document><DocumentUrl>http://sp/docs/a.docx</DocumentUrl></Document>");

            // The search behind the window's command (WPF's dispatcher does not run here).
            var result = new DocumentSearchManager("").GetDocumentStatus(new DocumentSearchRequest("http://sp/docs/a.docx"));
            // Restores the old value, or removes it if there was none, right after the search and
            // before any assertion can throw.
            if (installed == null) key.DeleteValue("Install"); else key.SetValue("Install", installed);

            Assert.Equal(DocumentStatus.StayingInTempFolder, result.Status);
            // At least one reference must come from the temporary folder.
            Assert.Contains(result.References, r => r.Source == ReferenceSource.TempFolder);
        }

        /// <summary>
        /// Records every file list passed to Import and reports each import complete at once; the
        /// other members do nothing.
        /// </summary>
        private class RecordingImporter : IImporter
        {
            public readonly List<string> Imported = new List<string>();
            public event ImportCompleteEventHandler ImportComplete;
            public int Import(string[] files)
            {
                Imported.AddRange(files);
                // The event is raised before Import returns, so a listener sees the batch finish
                // within the same call.
                ImportComplete?.Invoke(this, new ImportEventArgs(ImportStatus.Completed));
                return files.Length;
            }
            public void Abort() { }
            public void ResumeImport() { }
            public void ResubmitFailed() { }
            public void Stop() { }
            public IConverter Converter { get; set; }
            public IProcessManager ProcessManager { get; set; }
            public IProcessingFilesProvider MainProcessingFilesProvider { get; set; }
            public IProcessingFilesProvider ResubmitProcessingFilesProvider { get; set; }
            public IIndexReader IndexReader { set { } }
            public int PendingDocumentsCount => 0;
            public string ProcessingDirectory { get; set; }
        }

        /// <summary>
        /// Records each URL given to DeletePreviewByUrl; every other member throws
        /// NotSupportedException, so an unexpected call fails the test.
        /// </summary>
        private class RecordingDeletes : IDeletePreviewService
        {
            public readonly List<string> Deleted = new List<string>();
            public string DeletePreviewByUrl(string documentUrl, bool deleteProcessedDocument, bool deleteReviews) { Deleted.Add(documentUrl); return null; }
            public string DeletePreviewFromPreviewCache(string documentUri) => throw new NotSupportedException();
            public string DeletePreviewFromPreviewCache(RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument document) => throw new NotSupportedException();
            public bool MarkPreviewsAsDeleted(string documentUrl, byte[] hash, out string message) => throw new NotSupportedException();
            public string DeletePreviewsFromPreviewCache(List<string> urls) => throw new NotSupportedException();
        }
    }
}
