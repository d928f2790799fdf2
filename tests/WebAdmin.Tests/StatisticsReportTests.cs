/*
 * Starts the web admin site with fresh databases and saves one successful and one failed import
 * through the product's statistics service. It then downloads the Excel statistics report for a
 * date range around today and reads the sheet cells with the OpenXml SDK. It also checks that an
 * unparsable date redirects back to the form with an error flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using Xunit;

namespace WebAdmin.Tests
{
    /// <summary>The statistics export (Home/GenerateStatisticsReport), over statistics rows written by the product's own classes, as the import server writes them.</summary>
    public partial class SiteTests
    {
        [Fact]
        public void StatisticsReportWorkbookHoldsTheImportedDocumentsAndTheFailures()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Report");
            var statistics = new DocumentStatisticsService(new DocumentStatisticsRepository(new SimpleConnectionStringProvider(m_Sql.ConnectionString("ReportConfig"))));
            statistics.Save(new ProcessedDocumentInfo { DocumentUri = "http://sp/docs/plan.txt", ServerName = "srv", FileExtension = ".txt", FileSize = 3000, FileStatus = ProcessedFileStatus.Success });
            statistics.Save(new ProcessedDocumentInfo { DocumentUri = "http://sp/docs/broken.docx", ServerName = "srv", FileExtension = ".docx", FileSize = 2000,
                FileStatus = ProcessedFileStatus.UnexpectedError, FailureMessage = "Conversion failed: the archive is invalid." });

            // The range runs from yesterday to the day after tomorrow in MM/dd/yyyy form, so rows
            // saved now fall inside it.
            string range = "startDate=" + DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy") + "&endDate=" + DateTime.Today.AddDays(2).ToString("MM/dd/yyyy");
            // The downloaded bytes are wrapped in a MemoryStream so SpreadsheetDocument can open
            // them read-only without a file.
            var report = new MemoryStream(new WebClient().DownloadData("http://127.0.0.1:" + m_Port + "/Home/GenerateStatisticsReport?" + range));
            using (var workbook = SpreadsheetDocument.Open(report, false))
            {
                Assert.Contains(".txt", Texts(workbook, "Conversion raw data"));
                var failures = Texts(workbook, "Failures raw data");
                Assert.Contains("http://sp/docs/broken.docx", failures);
                Assert.Contains("Conversion failed: the archive is invalid.", failures);
                Assert.DoesNotContain("http://sp/docs/plan.txt", failures);
            }
            // A wrong date goes back to the form with its error.
            Assert.Equal("/Home/GenerateExcelStatisticsPage?errorState=1", Get("Home/GenerateStatisticsReport?startDate=13/45/2026&endDate=01/01/2027").Item2);
        }

        /// <summary>
        /// Single throws when the sheet name is missing or repeated. Cells are returned as raw
        /// InnerText, so a shared-string cell yields its index rather than its text.
        /// </summary>
        private static string[] Texts(SpreadsheetDocument workbook, string sheetName)
        {
            var sheet = workbook.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == sheetName);
            return ((WorksheetPart)workbook.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().Select(c => c.InnerText).ToArray();
        }
    }
}
