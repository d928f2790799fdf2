using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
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
            string path = Path.Combine(Path.GetTempPath(), "snippet.txt");
            Document part = ConversionEngine.ConvertDocument(new MemoryStream(Encoding.UTF8.GetBytes(text)), RequestParameters.FromPath(path)).Document;
            foreach (var r in part.Resources.Values)
                doc.Resources[r.Id] = r;
            doc.Pages.Add(part.Pages[0]);
        }
        return doc;
    }

    static byte[] Export(OutputType type)
    {
        var snippets = new Dictionary<int, SnippetInfo>
        {
            { 0, new SnippetInfo { OriginalDocument = "a.txt", IsSnippet = true } },
            { 1, new SnippetInfo { OriginalDocument = "b.txt", OriginalPageIndex = 0, IsSnippet = true } },
        };
        var outStm = new MemoryStream();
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
            var slides = ppt.PresentationPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                .Select(id => ((SlidePart)ppt.PresentationPart.GetPartById(id.RelationshipId)).Slide.InnerText).ToList();
            Assert.Equal(2, slides.Count);
            Assert.Contains("First snippet text", slides[0]);
            Assert.Contains("Second snippet text", slides[1]);
        }
    }
}
