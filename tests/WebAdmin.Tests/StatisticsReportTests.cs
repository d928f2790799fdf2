using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using Tests.Shared;
using Xunit;

namespace WebAdmin.Tests
{
    /// <summary>
    /// The statistics export of the web administration (Home/GenerateStatisticsReport), served by the stand-in host over a farm
    /// whose databases and statistics rows are written by the product's own classes, as the import server writes them.
    /// </summary>
    public class StatisticsReportTests : IDisposable, IClassFixture<SqlServerStandIn>
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N"));
        private readonly SqlServerStandIn m_Sql;
        private Process m_Host;

        public StatisticsReportTests(SqlServerStandIn sql) => m_Sql = sql;

        [Fact]
        public void ReportWorkbookHoldsTheImportedDocumentsAndTheFailures()
        {
            string configuration = m_Sql.ConnectionString("ReportConfig");
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(configuration, m_Sql.ConnectionString("ReportProfiles"), m_Sql.ConnectionString("ReportPreviews"), "Documents");
            var statistics = new DocumentStatisticsService(new DocumentStatisticsRepository(new SimpleConnectionStringProvider(configuration)));
            statistics.Save(new ProcessedDocumentInfo { DocumentUri = "http://sp/docs/plan.txt", ServerName = "srv", FileExtension = ".txt", FileSize = 3000, FileStatus = ProcessedFileStatus.Success });
            statistics.Save(new ProcessedDocumentInfo { DocumentUri = "http://sp/docs/broken.docx", ServerName = "srv", FileExtension = ".docx", FileSize = 2000,
                FileStatus = ProcessedFileStatus.UnexpectedError, FailureMessage = "Conversion failed: the archive is invalid." });

            // The server's settings: the registry value and Conf/Configuration.xml (one section per line) naming the configuration database.
            string key = Path.Combine(m_Dir, "reg/LocalMachine/software/rennetec rallaren/smart previews import server");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Install\" type=\"string\">" + m_Dir + "</value></values>");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(m_Dir, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\"><Database><ConnectionString>" + SecurityElement.Escape(configuration) +
                "</ConnectionString></Database>\n<ImportProcess><ImportSourceDirectory>" + m_Dir + "</ImportSourceDirectory><ImportTemporaryDirectory>" + m_Dir +
                "</ImportTemporaryDirectory></ImportProcess></Configuration>");
            int port = Start();

            string range = "startDate=" + DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy") + "&endDate=" + DateTime.Today.AddDays(2).ToString("MM/dd/yyyy");
            var report = new MemoryStream(new WebClient().DownloadData("http://127.0.0.1:" + port + "/Home/GenerateStatisticsReport?" + range));
            using (var workbook = SpreadsheetDocument.Open(report, false))
            {
                Assert.Contains(".txt", Texts(workbook, "Conversion raw data"));
                var failures = Texts(workbook, "Failures raw data");
                Assert.Contains("http://sp/docs/broken.docx", failures);
                Assert.Contains("Conversion failed: the archive is invalid.", failures);
                Assert.DoesNotContain("http://sp/docs/plan.txt", failures);
            }
            // A wrong date goes back to the form with its error.
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/Home/GenerateStatisticsReport?startDate=13/45/2026&endDate=01/01/2027");
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
                Assert.Equal("/Home/GenerateExcelStatisticsPage?errorState=1", response.Headers["Location"]);
        }

        private static string[] Texts(SpreadsheetDocument workbook, string sheetName)
        {
            var sheet = workbook.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == sheetName);
            return ((WorksheetPart)workbook.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().Select(c => c.InnerText).ToArray();
        }

        /// <summary>Serves the web administration (033) with the stand-in host, on the server settings made here.</summary>
        private int Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo("mono", "'" + SqlServerStandIn.Repo + "stubs/WebHost/bin/Debug/net48/WebHost.exe' --root '" + SqlServerStandIn.Repo + "033_RallaRen' --port " + port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Dir, "reg");
            var listening = new ManualResetEvent(false);
            m_Host = Process.Start(info);
            m_Host.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("Listening on")) listening.Set(); };
            m_Host.BeginOutputReadLine();
            m_Host.BeginErrorReadLine();
            Assert.True(listening.WaitOne(TimeSpan.FromSeconds(60)));
            return port;
        }

        public void Dispose()
        {
            if (m_Host != null && !m_Host.HasExited) m_Host.Kill();
            Directory.Delete(m_Dir, true);
        }
    }
}
