using System.Linq;
using System.Text.RegularExpressions;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace BinaryFormats.Tests
{
    public class XlsConverterTests
    {
        [Fact]
        public void TimeCellShowsMinutesNotMonth()
        {
            // times.xls: sheet.xls with B2 set to 09:45 (0.40625) and its cell format 164 made h:mm:ss.
            Document doc = Engine.Convert("times.xls");

            // The narrow column wraps the value over two text runs, so the text is read without tags.
            string text = Regex.Replace(string.Concat(doc.Pages.Select(p => p.PageXml)), "<[^>]+>", string.Empty);
            Assert.Contains("9:45:00", text);
        }

        [Fact]
        public void ChartPastTheFirstColumnSectionIsDrawnOnce()
        {
            // chart-right.xls: chart.xls with the chart anchored at columns 70-74, so the sheet is
            // written in two column sections, the second from column 60.
            Document doc = Engine.Convert("chart-right.xls");

            Assert.Single(Regex.Matches(string.Concat(doc.Pages.Select(p => p.PageXml)), "<chart title=\"Harvest\""));
        }
    }
}
