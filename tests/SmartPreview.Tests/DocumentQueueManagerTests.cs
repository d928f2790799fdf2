using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using RallaRen.Library.DocumentPreviewManager;
using RallaRen.Library.DocumentPreviewManager.Data;
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.Import;
using System.Security;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using SmartPreview.Common.Security;
using Tests.Shared;
using Xunit;

// The queue and generator tests set the machine's registry value of the import server: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartPreview.Tests
{
    /// <summary>
    /// The import server's setup (README): the registry's Install value naming a folder with Conf/Configuration.xml, whose
    /// configuration database (on the SQL Server stand-in) the web administration's creation path made with the others.
    /// </summary>
    public sealed class ImportServerInstall : IDisposable
    {
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE, so creating it and writing its value need rights to that
        /// hive.
        /// </summary>
        private const string Key = @"Software\Rennetec RallaRen\Smart Previews Import Server";
        /// <summary>
        /// A new folder per fixture, so runs never share an Install folder.
        /// </summary>
        private readonly string m_Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The Install value found before the fixture changed it, or null when there was none;
        /// Dispose uses it to put things back.
        /// </summary>
        private readonly object m_Installed;
        /// <summary>
        /// Created with the fixture, before the constructor body, so the databases below have a
        /// server; Dispose stops it last.
        /// </summary>
        public readonly SqlServerStandIn Sql = new SqlServerStandIn();

        public ImportServerInstall()
        {
            // All three databases must exist before the configuration file points at the
            // configuration database.
            CreateDatabases(Sql.ConnectionString("Configuration"), Sql.ConnectionString("UserProfiles"), Sql.ConnectionString("PreviewCache"));
            // The connection string is encrypted with SingleServerEncryptor and then escaped, so
            // any XML-special characters in the result cannot break the document.
            System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(m_Dir, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString>" +
                SecurityElement.Escape(SingleServerEncryptor.Encrypt(Sql.ConnectionString("Configuration"))) + "</ConnectionString></Database>\n" +
                "<ImportProcess><ImportMetadataFileExtension>xml</ImportMetadataFileExtension></ImportProcess></Configuration>");
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key))
            {
                // Read before overwriting, so Dispose can restore it.
                m_Installed = key.GetValue("Install");
                key.SetValue("Install", m_Dir);
            }
        }

        /// <summary>New databases (the preview database as content source 1), made as the web administration's CreateDatabasesTask makes them.</summary>
        public static void CreateDatabases(string configuration, string userProfiles, string preview) =>
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(configuration, userProfiles, preview, "Files");

        public void Dispose()
        {
            // DeleteValue with false does not throw when the value is already gone.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key))
                if (m_Installed == null) key.DeleteValue("Install", false); else key.SetValue("Install", m_Installed);
            // The folder goes before the server, since nothing in it depends on the server.
            System.IO.Directory.Delete(m_Dir, true);
            Sql.Dispose();
        }
    }

    /// <summary>
    /// One ImportServerInstall is built for the class and shared by all its tests.
    /// </summary>
    public class DocumentQueueManagerTests : IClassFixture<ImportServerInstall>
    {
        private readonly ImportServerInstall m_Install;

        public DocumentQueueManagerTests(ImportServerInstall install) { m_Install = install; }

        private static FileDocument NewDocument()
        {
            // The import folder's file name: session id, document id, original name.
            var id = Guid.NewGuid();
            // The B format writes the Guid inside braces, giving a name such as 1-{...}-budget.txt
            // in the pattern of the comment above.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"1-{id:B}-budget.txt");
            System.IO.File.WriteAllText(path, "The quarterly budget was approved.");
            // The hash bytes 1 and 2 are checked after the WCF round trip; the test deletes the
            // file afterwards by FilePath.
            return new FileDocument(id, "http://site/docs/budget.txt", path, "budget.txt", "Files", DateTime.Now, 1, "text/plain", new byte[] { 1, 2 }, null);
        }

        [Fact]
        public void GeneratorTakesTheQueuedDocumentOverWcfAndReportsItsStatus()
        {
            var manager = new DocumentPreviewManager();
            var processed = new List<FileProcessedEventArgs>();
            manager.FileProcessed += (s, e) => processed.Add(e);
            var address = FreeAddress();
            // As the import server's Importer hosts it, with the endpoint of Import's App.config.
            var host = new ServiceHost(manager);
            host.AddServiceEndpoint(typeof(IDocumentQueueManager), new BasicHttpBinding(), address);
            host.Open();
            var document = NewDocument();
            try
            {
                // Queued before the client asks, so the first GetNextDocument has something to
                // hand out.
                manager.Add(document);
                using (var factory = new ChannelFactory<IDocumentQueueManager>(new BasicHttpBinding(), address))
                {
                    var queue = factory.CreateChannel();
                    // 42 is an arbitrary caller id; the manager tracks the handed-out document
                    // under it until its status comes back.
                    var next = queue.GetNextDocument(42);

                    // Terminate false and a document set: normal work while the manager is
                    // running.
                    Assert.False(next.Terminate);
                    Assert.Equal("http://site/docs/budget.txt", next.Document.DocumentUrl);
                    Assert.Equal(new byte[] { 1, 2 }, next.Document.MD5Hash);
                    Assert.True(manager.IsProcessing);
                    Assert.Null(queue.GetNextDocument(42)); // one document per process at a time

                    // Reports success with a ConversionResult whose first argument, 7, must come
                    // back as DocumentPreviewId in the FileProcessed event.
                    queue.SetDocumentStatus(42, new ProcessedFileDataContract { ProcessedFileEventArgs = new FileProcessedEventArgs { FileDocument = next.Document, Status = ProcessedFileStatus.Success, DocumentConversionResult = new ConversionResult(7, 100) } });

                    // One status report counts one success and frees caller 42.
                    Assert.Equal(1, manager.TotalSuccess);
                    Assert.False(manager.IsProcessing);
                    Assert.Equal(7, Assert.Single(processed).DocumentConversionResult.DocumentPreviewId);
                    // With the queue empty a reply still comes back, unlike the null of the busy
                    // case above, but it carries no document.
                    Assert.Null(queue.GetNextDocument(42).Document);
                    // After Stop the next reply tells the caller to terminate.
                    manager.Stop(false);
                    Assert.True(queue.GetNextDocument(42).Terminate);
                }
            }
            finally
            {
                // Closing the host in finally frees the port even when an assertion fails.
                host.Close();
                System.IO.File.Delete(document.FilePath);
            }
        }

        [Fact]
        public void PassiveGeneratorStoresTheQueuedDocumentsContainerInThePreviewDatabase()
        {
            // The rule that sends the document to the preview database, as the web administration saves it.
            new ImportRulesRepository(new SimpleConnectionStringProvider(m_Install.Sql.ConnectionString("Configuration"))).Save(new Rule
            {
                IsActive = true, Order = 1, Description = "Site documents", Expression = "http://site/docs/", ComparisonType = ComparisonType.StartsWith,
                Action = ActionType.PreGenerate, PreviewDatabaseId = 1
            });
            // A new manager per test, so counters and events start empty.
            var manager = new DocumentPreviewManager();
            var processed = new List<FileProcessedEventArgs>();
            manager.FileProcessed += (s, e) => processed.Add(e);
            var address = FreeAddress();
            var host = new ServiceHost(manager);
            host.AddServiceEndpoint(typeof(IDocumentQueueManager), new BasicHttpBinding(), address);
            host.Open();
            // The generator as the process manager starts it ("passive"), from its folder, its exe.config naming this queue.
            var bin = System.IO.Path.Combine(SmartPreviewServiceSiteTests.Site.Root, "RallaRen.Library.DocumentPreviewGenerator/bin/Debug/net48");
            var config = System.IO.Path.GetTempFileName();
            // A copy of the generator's config with its queue address replaced by this test's free
            // address, so the generator talks to this host.
            System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(System.IO.Path.Combine(bin, "ZaltatecCachePreviewGenerator.exe.config")).Replace("http://127.0.0.1:8733/DocumentQueueManager", address));
            // The separate AppDomain gets the generator's folder as base and the rewritten config,
            // so the exe loads its own dependencies and settings.
            var generator = AppDomain.CreateDomain("generator", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
            // Stays -1 unless Main returns, so a hung or failed run cannot pass as 0.
            int exitCode = -1;
            // ExecuteAssembly blocks until Main returns, so it runs on its own thread while the
            // test feeds the queue.
            var run = new System.Threading.Thread(() => exitCode = generator.ExecuteAssembly(System.IO.Path.Combine(bin, "ZaltatecCachePreviewGenerator.exe"), new[] { "passive" }));
            var document = NewDocument();
            try
            {
                run.Start();
                manager.Add(document);
                // Waits up to 600 times 100 ms, about 60 seconds, for the generator's first status
                // report.
                for (int i = 0; i < 600 && processed.Count == 0; i++) System.Threading.Thread.Sleep(100);
                // Stop makes the generator's next request see Terminate, letting Main return; Join
                // then waits at most 30 seconds.
                manager.Stop(false);
                run.Join(30000);

                Assert.Equal(0, exitCode);
                Assert.Equal(ProcessedFileStatus.Success, Assert.Single(processed).Status);
                // The container is read back from the preview-cache database by the preview id the
                // generator reported.
                var storage = new PreviewStorageFactory(new SmartPreviewsLogManager()).GetInstance(m_Install.Sql.ConnectionString("PreviewCache"));
                var container = storage.GetDocumentContainer(processed[0].DocumentConversionResult.DocumentPreviewId.Value);
                Assert.Equal("http://site/docs/budget.txt", container.DocumentUri);
                Assert.Equal(1, Assert.Single(container.Documents).PageCount);
            }
            finally
            {
                host.Close();
                // Unloading the domain releases the generator's assemblies and any of its threads
                // still running.
                AppDomain.Unload(generator);
                System.IO.File.Delete(config);
                System.IO.File.Delete(document.FilePath);
            }
        }

        private static string FreeAddress()
        {
            // Binding to port 0 lets the system pick a free loopback port, read from the endpoint
            // before the listener stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/DocumentQueueManager";
            listener.Stop();
            return address;
        }

        [Fact]
        public void TimedOutProcessIsTerminatedAndItsDocumentCountedAsFailed()
        {
            // A zero timeout makes any handed-out document overdue at once.
            var manager = new DocumentPreviewManager { ConversionTimeout = TimeSpan.Zero };
            FileProcessedEventArgs reported = null;
            manager.FileProcessed += (s, e) => reported = e;
            manager.Add(NewDocument());
            manager.GetNextDocument(42);
            // The short sleep makes sure some time has passed since the handout, so the timeout
            // check sees 42 as overdue.
            System.Threading.Thread.Sleep(20);

            Assert.Equal(new[] { 42 }, manager.GetProcessesToTerminate());
            // Reporting the termination as Timeout counts one failure, raises FileProcessed with
            // IsTimeout and frees caller 42.
            manager.ProcessTerminated(this, 42, ProcessedFileStatus.Timeout);

            Assert.Equal(1, manager.TotalFailure);
            Assert.True(reported.IsTimeout);
            Assert.Equal("http://site/docs/budget.txt", reported.FileDocument.DocumentUrl);
            Assert.False(manager.IsProcessing);
            // Once terminated, 42 is no longer listed.
            Assert.Empty(manager.GetProcessesToTerminate());
            // NewDocument's result was not kept, so the temporary file is found through the
            // reported document.
            System.IO.File.Delete(reported.FileDocument.FilePath);
        }
    }
}
