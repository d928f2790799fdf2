/*
 * Runs the built fast proxy service as a separate mono-service process against a configuration
 * database made from the shipped scripts, and checks that it routes dropped files by the stored
 * import rules. The test stores two rules, a processed-document record for the withdrawn URL and a
 * rule set row. It writes Conf/Configuration.xml with the encrypted connection string, copies the
 * service into a temporary bin folder with its .config pointed at this run's folders, and sets the
 * registry Install value to that temporary folder. It then drops two files into Incoming and polls
 * until the folder is empty. It asserts on the output, the captured log and the removed record,
 * then kills the process and restores the registry value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using SmartPreview.Common.Security;
using Tests.Shared;
using Xunit;

namespace LongitudePrograms.Tests
{
    /// <summary>
    /// xUnit creates one SqlServerStandIn for this class and passes it to the constructor, so every
    /// test here shares the same server.
    /// </summary>
    public class FastProxyDatabaseTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn m_Sql;

        public FastProxyDatabaseTests(SqlServerStandIn sql) => m_Sql = sql;

        [Fact]
        public void FastProxyServiceOnTheConfigurationDatabaseRoutesADocumentAndRemovesAWithdrawnOnesRecord()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder, and
            // the finally block deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "fp-" + Guid.NewGuid().ToString("N"));
            // Incoming is created now because the test writes into it. Output is only named here;
            // the test later reads a.docx from it.
            string incoming = Directory.CreateDirectory(Path.Combine(dir, "Incoming")).FullName, output = Path.Combine(dir, "Output");
            var configuration = new SimpleConnectionStringProvider(m_Sql.ConnectionString("FastConfiguration"));
            // Creates the configuration, user profiles and previews databases from the shipped
            // scripts. This has to come before the repositories below, which write into those
            // databases.
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(configuration.GetConnectionString(), m_Sql.ConnectionString("FastUserProfiles"),
                m_Sql.ConnectionString("FastPreviews"), "Documents");
            var rules = new ImportRulesRepository(configuration);
            rules.Save(new Rule { IsActive = true, Order = 1, Description = "Documents", Expression = "http://sp/docs/*", Action = ActionType.PreGenerate });
            rules.Save(new Rule { IsActive = true, Order = 2, Description = "Withdrawn", Expression = "http://sp/withdrawn/*", Action = ActionType.Remove });
            var processed = new ProcessedDocumentsRepository(configuration, new SmartPreviewsLogManager());
            // Gives the Remove rule an existing record to delete. The final Assert.Null checks
            // that it is gone.
            processed.InsertProcessedDocument(new ProcessedDocument { DocumentUri = "http://sp/withdrawn/b.docx", LastModifiedTime = DateTime.UtcNow, Hash = new byte[16] });
            // No code in the tree writes a rule set: RuleSet1 is stored as the workflow rule set editor leaves it.
            using (var connection = new SqlConnection(configuration.GetConnectionString()))
            using (var insert = new SqlCommand("INSERT INTO dbo.RuleSet (Name, MajorVersion, MinorVersion, RuleSet) VALUES (@name, 1, 0, @ruleSet)", connection))
            {
                // Values are passed as SQL parameters, so the quotes in the rule set XML need no
                // escaping.
                insert.Parameters.AddWithValue("@name", "RuleSet1");
                // A rule set with full chaining and an empty rule list.
                insert.Parameters.AddWithValue("@ruleSet", "<RuleSet Name=\"RuleSet1\" ChainingBehavior=\"Full\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/workflow\"><RuleSet.Rules /></RuleSet>");
                connection.Open();
                insert.ExecuteNonQuery();
            }
            // The server's settings as for the import server, and a copy of the service whose .config file names folders here.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString>" +
                SecurityElement.Escape(SingleServerEncryptor.Encrypt(configuration.GetConnectionString())) + "</ConnectionString></Database>\n</Configuration>");
            // The .config path only exists after the copy loop below fills bin.
            string bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName, config = Path.Combine(bin, "RallaRen.FastProxyService.exe.config");
            foreach (var file in Directory.GetFiles(SqlServerStandIn.Repo + "RallaRen.FastProxyService/bin/Debug/net48"))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            // Swaps the .config's placeholder folders for this run's Incoming and Output. This
            // must follow the copy, which brings the .config into bin.
            File.WriteAllText(config, File.ReadAllText(config).Replace("/tmp/fastproxy/Incoming", incoming).Replace("/tmp/fastproxy/Output", output));
            // CreateSubKey opens the key, or creates it when absent.
            var key = Registry.LocalMachine.CreateSubKey(ServerSettings.ProductRegistryKey);
            // The previous value, null if there was none, is restored or deleted in the finally
            // block.
            var installed = key.GetValue("Install");
            key.SetValue("Install", dir);
            var log = new StringBuilder();
            // --no-daemon keeps the service in the foreground, so the started Process is the
            // service itself and Kill stops it. The lock file lives in the temporary folder, which
            // is deleted afterwards.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(dir, "service.lock") + " RallaRen.FastProxyService.exe")
                { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // MONO_IOMAP=all lets Mono resolve file paths regardless of case and separator
            // differences.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var service = Process.Start(start);
            // Output events can arrive on different threads, so each append takes a lock on the
            // shared StringBuilder. The log becomes the failure message below.
            service.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            service.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            // The handlers are attached before the asynchronous reads begin, so no line is lost.
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            try
            {
                // The files are written after the process starts; the service takes them only once
                // its startup wait is over.
                File.WriteAllText(Path.Combine(incoming, "a.in"), FastXml("http://sp/docs/a.docx"));
                File.WriteAllText(Path.Combine(incoming, "b.in"), FastXml("http://sp/withdrawn/b.docx"));
                // The service waits 10 seconds and reads its rules and RuleSet1 from the configuration database (or stops), then takes the files.
                for (int i = 0; i < 600 && Directory.GetFiles(incoming).Length > 0; i++) System.Threading.Thread.Sleep(100);

                // If files remain, the message shows everything the service wrote to stdout and
                // stderr.
                Assert.True(Directory.GetFiles(incoming).Length == 0, log.ToString());
                Assert.Contains("Service application started.", log.ToString());
                // Bytes 1, 2, 3 are the base64 "data" property that FastXml puts into a.in. The
                // output file is named after the URL's last segment.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(output, "a.docx")));
                // Removed after its reviews (in the user profiles database) were deleted.
                Assert.Null(processed.GetProcessedDocument("http://sp/withdrawn/b.docx"));
            }
            finally
            {
                // WaitForExit after Kill lets the process release its files before the folder is
                // deleted.
                service.Kill();
                service.WaitForExit();
                if (installed == null) key.DeleteValue("Install"); else key.SetValue("Install", installed);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Builds an input document with three crawled properties: the URL, the content as base64
        /// of bytes 1, 2, 3, and a docx file extension.
        /// </summary>
        private static string FastXml(string url) =>
            "<Document><CrawledProperty propertySet=\"11280615-f653-448f-8ed8-2915008789f2\" propertyName=\"url\">" + url +
            "</CrawledProperty><CrawledProperty propertySet=\"11280615-f653-448f-8ed8-2915008789f2\" propertyName=\"data\">" +
            Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "</CrawledProperty><CrawledProperty propertySet=\"0b63e343-9ccc-11d0-bcdb-00805fccce04\" " +
            "propertyName=\"FileExtension\">docx</CrawledProperty></Document>";
    }
}
