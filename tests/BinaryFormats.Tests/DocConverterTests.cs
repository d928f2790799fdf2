using System.Linq;
using Xunit;

namespace BinaryFormats.Tests
{
    public class DocConverterTests
    {
        static string Pages(string dataFile)
        {
            return string.Concat(Engine.Convert(dataFile).Pages.Select(p => p.PageXml));
        }

        [Fact]
        public void JustifiedParagraphAndRunTurningOffItsStyleStrikeKeepTheirFormatting()
        {
            // formatting.doc: a justified paragraph, and "notstruck" in a struck character style
            // with strike turned off on the run.
            string xml = Pages("formatting.doc");

            Assert.Contains("text-align=\"justify\"", xml);
            Assert.Matches("strike=\"false\"[^>]*>notstruck<", xml);
        }

        [Fact]
        public void NestedBookmarksKeepTheirNames()
        {
            // formatting.doc: "outer" holds "inner", which ends first.
            string xml = Pages("formatting.doc");

            Assert.Matches("name=\"outer\" /><text[^>]*>outer <", xml);
            Assert.Matches("name=\"inner\" /><text[^>]*>inner<", xml);
        }

        [Fact]
        public void ParagraphClearingAStyleTabKeepsTheTabStopsItAdds()
        {
            // tabs.doc: the style has a tab at 1000 twips; the paragraph clears it and adds a left
            // tab at 3000 twips (200 px) and a right tab at 6000 twips.
            string xml = Pages("tabs.doc");

            Assert.Matches("transform=\"1, 0, 0, 1, 200, 0\"[^>]*>(Mid|End)<", xml);
        }

        [Fact]
        public void NestedTableRowsOfOtherWidthsAllShapeTheGrid()
        {
            // nested.doc: a table inside a cell; its first row splits 1500/1500 twips, its second
            // 1000/2000, so the first row's first cell spans the columns at 1000 and 1500.
            string xml = Pages("nested.doc");

            Assert.Matches("columnspan=\"2\"[^>]*>(<[^>]+>)+a1<", xml);
        }
    }
}
