/*
 * Exports small documents through ExportEngine.ExportDocument into Word and PowerPoint packages
 * held in memory, then reopens the bytes with the Open XML SDK and checks their content. One
 * Export overload builds a two-page workspace from ConversionEngine output. The other wraps a
 * hand-written page fragment in a single page. Both return the whole output stream as a byte
 * array. Chart, shape and table fragments are built as strings, with the chart's XML
 * zlib-compressed and base64-encoded into a data URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

public class ExportTests
{
    // Two snippets: one page converted from each of two small texts.
    static Document TwoSnippets()
    {
        var doc = new Document("workspace");
        foreach (string text in new[] { "First snippet text", "Second snippet text" })
        {
            // Both iterations pass the same temp path to RequestParameters.FromPath. The test
            // itself never writes this file; the text reaches the converter through the memory
            // stream.
            string path = Path.Combine(Path.GetTempPath(), "snippet.txt");
            Document part = ConversionEngine.ConvertDocument(new MemoryStream(Encoding.UTF8.GetBytes(text)), RequestParameters.FromPath(path)).Document;
            // Resources are merged by Id, so if both conversions produced the same Id, the second
            // one's resource replaces the first.
            foreach (var r in part.Resources.Values)
                doc.Resources[r.Id] = r;
            // Only the first page of each conversion is kept, giving one page per snippet.
            doc.Pages.Add(part.Pages[0]);
        }
        return doc;
    }

    static byte[] Export(OutputType type)
    {
        // One SnippetInfo for each page built by TwoSnippets, keyed 0 and 1; only the second names
        // an original page index.
        var snippets = new Dictionary<int, SnippetInfo>
        {
            { 0, new SnippetInfo { OriginalDocument = "a.txt", IsSnippet = true } },
            { 1, new SnippetInfo { OriginalDocument = "b.txt", OriginalPageIndex = 0, IsSnippet = true } },
        };
        var outStm = new MemoryStream();
        // The output is read with ToArray, which returns every written byte whatever the stream's
        // position.
        ExportEngine.ExportDocument(TwoSnippets(), snippets, outStm, type);
        return outStm.ToArray();
    }

    [Fact]
    public void WorkspaceExportsToWordWithBothSnippets()
    {
        using (var doc = WordprocessingDocument.Open(new MemoryStream(Export(OutputType.DocX)), false))
        {
            string text = doc.MainDocumentPart.Document.Body.InnerText;
            Assert.Contains("First snippet text", text);
            Assert.Contains("Second snippet text", text);
        }
    }

    [Fact]
    public void WorkspaceExportsToPowerPointWithOneSlidePerSnippet()
    {
        using (var ppt = PresentationDocument.Open(new MemoryStream(Export(OutputType.PptX)), false))
        {
            // Slides are taken in SlideIdList order and resolved through their relationship ids,
            // so slides[0] and slides[1] are the first and second slides as presented.
            var slides = ppt.PresentationPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                .Select(id => ((SlidePart)ppt.PresentationPart.GetPartById(id.RelationshipId)).Slide.InnerText).ToList();
            Assert.Equal(2, slides.Count);
            Assert.Contains("First snippet text", slides[0]);
            Assert.Contains("Second snippet text", slides[1]);
        }
    }

    static byte[] Export(OutputType type, string pageXml)
    {
        var doc = new Document("page");
        // The fragment is wrapped in a page root carrying width, height and margin attributes, so
        // each test supplies only the body content.
        doc.Pages.Add(new Page(0, "<page page-width=\"816\" page-height=\"1056\" page-margin=\"96\">" + pageXml + "</page>"));
        var outStm = new MemoryStream();
        ExportEngine.ExportDocument(doc, new Dictionary<int, SnippetInfo> { { 0, new SnippetInfo { OriginalDocument = "a.docx" } } }, outStm, type);
        return outStm.ToArray();
    }

    /// <summary>
    /// Wraps text in a canvas with an identity transform, a fixed font reference and a fixed size.
    /// </summary>
    static string Text(string text) =>
        "<canvas><text xml:space=\"preserve\" font=\"0\" transform=\"1, 0, 0, 1, 0, 0\" font-size=\"13.3\">" + text + "</text></canvas>";

    // A column chart as a drawing's zlib-compressed chart XML: months with umlauts, and no point for February's value.
    static string ChartDrawing()
    {
        const string chart = "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart><c:plotArea><c:barChart><c:ser>" +
            "<c:tx><c:strRef><c:f>Sheet1!$B$1</c:f><c:strCache><c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>Umsatz</c:v></c:pt></c:strCache></c:strRef></c:tx>" +
            "<c:cat><c:strRef><c:f>Sheet1!$A$2:$A$4</c:f><c:strCache><c:ptCount val=\"3\"/><c:pt idx=\"0\"><c:v>Jänner</c:v></c:pt>" +
            "<c:pt idx=\"1\"><c:v>Februar</c:v></c:pt><c:pt idx=\"2\"><c:v>März</c:v></c:pt></c:strCache></c:strRef></c:cat>" +
            "<c:val><c:numRef><c:f>Sheet1!$B$2:$B$4</c:f><c:numCache><c:ptCount val=\"3\"/><c:pt idx=\"0\"><c:v>10</c:v></c:pt>" +
            "<c:pt idx=\"2\"><c:v>30</c:v></c:pt></c:numCache></c:numRef></c:val></c:ser></c:barChart></c:plotArea></c:chart></c:chartSpace>";
        // The compressed bytes are read only after the deflater's using block ends, because
        // disposing it finishes the compressed data; MemoryStream.ToArray still works once the
        // stream is closed.
        var compressed = new MemoryStream();
        using (var deflater = new DeflaterOutputStream(compressed))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(chart);
            deflater.Write(bytes, 0, bytes.Length);
        }
        // The compressed chart XML travels in the drawing's src as a base64 data URI, next to an
        // empty chart element.
        return "<para><drawing src=\"data:," + Convert.ToBase64String(compressed.ToArray()) + "\" width=\"400\" height=\"300\"><chart /></drawing></para>";
    }

    [Fact]
    public void ChartsExportToWordWithTheirDataInTheEmbeddedWorkbook()
    {
        // Two identical chart drawings check that each one gets its own chart part and its own
        // embedded workbook.
        using (var doc = WordprocessingDocument.Open(new MemoryStream(Export(OutputType.DocX, ChartDrawing() + ChartDrawing())), false))
        {
            var charts = doc.MainDocumentPart.ChartParts.ToList();
            Assert.Equal(2, charts.Count);
            foreach (var chart in charts)
            {
                // Each chart part must hold exactly one embedded package; Single throws if there
                // is none or more than one.
                using (var workbook = SpreadsheetDocument.Open(chart.Parts.Single(p => p.OpenXmlPart is EmbeddedPackagePart).OpenXmlPart.GetStream(), false))
                {
                    // The last worksheet part is taken as the sheet holding the chart's data.
                    var sheet = workbook.WorkbookPart.WorksheetParts.Last();
                    // Column B holds the series values. A cell without a CellValue maps to an
                    // empty string, and ToDictionary would throw if a cell reference repeated.
                    var values = sheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Where(c => c.CellReference.Value.StartsWith("B"))
                        .ToDictionary(c => c.CellReference.Value, c => c.CellValue?.Text ?? "");
                    Assert.Equal("10", values["B2"]);
                    // B3 is the February row, which has no value point in the chart XML, so the
                    // cell stays empty rather than holding zero.
                    Assert.Equal("", values["B3"]);
                    Assert.Equal("30", values["B4"]);
                    // A1:B4 spans the header row plus the three category rows, across the category
                    // column and the value column.
                    Assert.Equal("A1:B4", sheet.TableDefinitionParts.Single().Table.Reference.Value);
                }
            }
        }
    }

    [Fact]
    public void ShapeExportsToWordInACanvasOfItsOwnSize()
    {
        string shape = "<para><drawing width=\"50\" height=\"40\"><path><sub-path><move-to x=\"0\" y=\"0\" /><line-to x=\"50\" y=\"40\" /></sub-path></path></drawing></para>";
        using (var doc = WordprocessingDocument.Open(new MemoryStream(Export(OutputType.DocX, shape)), false))
        {
            var inline = doc.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Single();
            var canvas = inline.Descendants<DocumentFormat.OpenXml.Drawing.TransformGroup>().First();
            // The canvas group's extents equal the inline's, and its child extents equal its
            // extents, so the shape is placed at its own size with a 1:1 child coordinate scale.
            Assert.Equal(inline.Extent.Cx.Value, canvas.Extents.Cx.Value);
            Assert.Equal(inline.Extent.Cy.Value, canvas.Extents.Cy.Value);
            Assert.Equal(canvas.Extents.Cx.Value, canvas.ChildExtents.Cx.Value);
        }
    }

    [Fact]
    public void EmptyTableCellExportsToPowerPointWithATextBody()
    {
        string table = "<para><table><table-column width=\"200\" /><table-column width=\"200\" /><table-body><table-row>" +
            "<table-cell><para>" + Text("Total") + "</para></table-cell><table-cell></table-cell></table-row></table-body></table></para>";
        using (var ppt = PresentationDocument.Open(new MemoryStream(Export(OutputType.PptX, table)), false))
        {
            // The table sits on the only slide; both the filled cell and the empty cell are
            // collected.
            var cells = ppt.PresentationPart.SlideParts.Single().Slide.Descendants<DocumentFormat.OpenXml.Drawing.TableCell>().ToList();
            Assert.Equal(2, cells.Count);
            // Even the cell with no content is expected to start with a text body.
            Assert.All(cells, c => Assert.IsType<DocumentFormat.OpenXml.Drawing.TextBody>(c.FirstChild));
        }
    }
}
