using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.HtmlOutput;
using RallaRen.DocumentConversion.HtmlOutput.Objects.SVG;
using RallaRen.DocumentConversion.Output.Highlighting;
using RallaRen.Thumbnails.WPFRenderer;
using RallaRen.DocumentConversion.PostProcessing;
using Xunit;

public class DocumentConverterTests
{
    static readonly string Dir = Path.GetDirectoryName(typeof(DocumentConverterTests).Assembly.Location);

    // The exe reads its .config files from the working directory, so it runs in its own folder.
    static string Run(string args, string stdin)
    {
        var p = new Process();
        p.StartInfo = new ProcessStartInfo(Path.Combine(Dir, "DocumentConverter.exe"), args)
        {
            WorkingDirectory = Dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        p.Start();
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static string InputFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "in"));
        File.WriteAllText(Path.Combine(dir, "in", "a.txt"), "Hello plain text\r\nSecond line\r\n");
        File.WriteAllText(Path.Combine(dir, "in", "b.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello RTF world\par}");
        File.WriteAllText(Path.Combine(dir, "in", "c.xyz"), "unknown");
        return dir;
    }

    [Fact]
    public void EngineConvertsTextAndGivesPageText()
    {
        string dir = InputFolder();
        string path = Path.Combine(dir, "in", "a.txt");
        using (var stream = new MemoryStream(File.ReadAllBytes(path)))
        {
            var doc = ConversionEngine.ConvertDocument(stream, RequestParameters.FromPath(path)).Document;
            Assert.Single(doc.Pages);
            Assert.Equal("Hello plain text Second line", Normalize(doc.Pages[0].GetPageText(doc.Resources)));
        }
    }

    [Fact]
    public void HighlighterWrapsTermOccurrencesOfThePageTextInTheHtml()
    {
        string path = Path.Combine(InputFolder(), "in", "a.txt");
        var doc = ConversionEngine.ConvertDocument(new MemoryStream(File.ReadAllBytes(path)), RequestParameters.FromPath(path)).Document;
        int start = doc.Pages[0].GetPageText(doc.Resources).IndexOf("plain");
        var terms = new List<WordEntry> { new WordEntry("plain", new List<WordOccurrence> { new WordOccurrence(start, 5) }, new[] { "Hit" }) };
        string html = new HtmlHighlighter().TagTerms(doc.Pages[0], terms, "<html><body><p>Hello plain text</p><p>Second line</p></body></html>");
        Assert.Equal("<html><body><p>Hello <span class=\"Hit\">plain</span> text</p><p>Second line</p></body></html>", html);
    }

    [Fact]
    public void HtmlOutputWritesTheEmbeddedPageResourcesIntoThePagesFolder()
    {
        string path = Path.Combine(InputFolder(), "in", "a.txt");
        var doc = ConversionEngine.ConvertDocument(new MemoryStream(File.ReadAllBytes(path)), RequestParameters.FromPath(path)).Document;
        string htmlDir = Path.Combine(Path.GetDirectoryName(path), "a.txt_html");
        HtmlConverter.GenerateHtmlPreview(doc, htmlDir, null);
        string resources = Path.Combine(htmlDir, "pages", "resources");
        Assert.Contains("function loadPages(", File.ReadAllText(Path.Combine(resources, "PageJs.js")));
        Assert.Contains("jQuery", File.ReadAllText(Path.Combine(resources, "jquery.min.js")));
        Assert.Contains("kendoChart", File.ReadAllText(Path.Combine(resources, "kendo.all.min.js")));
        foreach (string css in new[] { "kendo.common.min.css", "kendo.dataviz.default.min.css", "kendo.dataviz.min.css", "kendo.default.min.css" })
            Assert.True(File.Exists(Path.Combine(resources, css)), css);
        Assert.Contains("src=\"./resources/kendo.all.min.js\"", File.ReadAllText(Path.Combine(htmlDir, "pages", "page1.html")));
    }

    [Fact]
    public void SvgPathDataKeepsDotDecimalsUnderACommaCulture()
    {
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var path = new StringBuilder();
            new MoveTo(new Dictionary<string, string> { { "x", "1.5" }, { "y", "2.25" } }).Write(path);
            new LineTo(new Dictionary<string, string> { { "x2", "3.5" }, { "y2", "4" } }).Write(path);
            Assert.Equal("M1.5 2.25 L3.5 4 ", path.ToString());
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TableMarksSpannedCellsAtTheirOwnColumns()
    {
        // Cells as "rowspan,columnspan" over three columns: the first cell covers rows 0-1 and
        // columns 0-1, so row 1's cell goes to column 2 (rows 1-2), and row 2's to columns 0-1.
        var table = new Table(new Dictionary<string, string>(), null);
        table.ColumnWidths.AddRange(new double[] { 10, 10, 10 });
        foreach (var rowCells in new[] { new[] { "2,2", "1,1" }, new[] { "2,1" }, new[] { "1,2" } })
        {
            var row = new TableRow(new Dictionary<string, string>(), table);
            foreach (string spans in rowCells)
                row.TableCells.Add(new TableCell(new Dictionary<string, string> { { "rowspan", spans.Split(',')[0] }, { "columnspan", spans.Split(',')[1] } }, row));
            table.TableRows.Add(row);
        }
        using (var writer = System.Xml.XmlWriter.Create(new StringWriter(), new System.Xml.XmlWriterSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment }))
            table.Write(writer, null);
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                Assert.True(table.Matrix[r, c] == 1, $"row {r}, column {c}");
    }

    [Fact]
    public void PatternLibraryFallsBackToTheShippedDefaultPattern()
    {
        var pattern = new PptxPredefinedPatternLibrary().PatternByName("dkDnDiag");
        Assert.Contains(pattern.Defs.Pattern.Attributes, a => a.Name == "id" && a.Value == "default");
    }

    [Fact]
    public void BorderProcessorMergesBordersOfAdjacentParagraphs()
    {
        const string b = "border-collapse-behavior='true' border-top-width='1' border-bottom-width='1'";
        string xml = $"<page><para {b}>x</para><para {b}>y</para></page>";
        string result = new PagePostProcessor(new PostProcesingHandler[] { new BorderProcessor() }).ProcessXml(xml);
        Assert.Equal("<page><para border-top-width=\"1\">x</para><para border-bottom-width=\"1\">y</para></page>", result);
    }

    [Fact]
    public void BatchRunWritesXmlTextXapAndCopiesUnknownFileToFailed()
    {
        string dir = InputFolder();
        Directory.CreateDirectory(Path.Combine(dir, "xap"));
        File.WriteAllText(Path.Combine(dir, "xap", "AppManifest.xaml"), "<Deployment/>");
        new FastZip().CreateZip(Path.Combine(dir, "ref.xap"), Path.Combine(dir, "xap"), false, null);
        string output = Run($"/I:{Path.Combine(dir, "in")} /O:{Path.Combine(dir, "out")} /XML /Text /Metadata /XAP:{Path.Combine(dir, "ref.xap")}", "");
        string outDir = Path.Combine(dir, "out");
        using (var xap = new ZipFile(Path.Combine(outDir, "a.txt.xap")))
        {
            Assert.NotNull(xap.GetEntry("AppManifest.xaml"));
            Assert.NotNull(xap.GetEntry("document/page1.xml"));
        }
        Assert.Contains("a.txt.xap", File.ReadAllText(Path.Combine(outDir, "a.txt.xap.html")));
        Assert.Equal("Hello plain text Second line", Normalize(File.ReadAllText(Path.Combine(outDir, "a.txt_text", "page1.txt"))));
        Assert.Equal("Hello RTF world", Normalize(File.ReadAllText(Path.Combine(outDir, "b.rtf_text", "page1.txt"))));
        Assert.Contains("Hello RTF world", File.ReadAllText(Path.Combine(outDir, "b.rtf_xml", "page1.xml")));
        Assert.True(File.Exists(Path.Combine(outDir, "a.txt_xml", "page1.xml")));
        Assert.True(File.Exists(Path.Combine(outDir, "Failed", "c.xyz")));
        Assert.False(File.Exists(Path.Combine(outDir, "Failed", "a.txt")));
        Assert.Contains("c.xyz failed to convert", output);
    }

    [Fact]
    public void ServerModeAnswersOverStdin()
    {
        string dir = InputFolder();
        string output = Run("/ServerMode", $"/I:{Path.Combine(dir, "in", "a.txt")}\n/O:{Path.Combine(dir, "out")}\nSTART\n"
            + $"/I:{Path.Combine(dir, "in", "c.xyz")}\nSTART\n/I:{Path.Combine(dir, "in", "none.txt")}\nSTART\nexit\n");
        Assert.Contains("OK\nOK\nStarted processing file a.txt.\nSUCCES\n", output);
        Assert.Contains("FAIL: Conversion failed: Unsupported file format", output);
        Assert.Contains("FAIL3\nLOG\nFAIL: Input File does not exist.", output);
        Assert.True(File.Exists(Path.Combine(dir, "out", "Failed", "c.xyz")));
    }

    [Fact]
    public void ServerModeAbortsAConversionThatRunsPastTheTimeout()
    {
        string dir = InputFolder();
        string big = Path.Combine(dir, "in", "big.txt");
        File.WriteAllText(big, new StringBuilder().Insert(0, "Hello plain text that goes on and on\r\n", 10000).ToString());
        string output = Run("/ServerMode", $"/I:{big}\n/O:{Path.Combine(dir, "out")}\n/T:1\nSTART\nexit\n");
        Assert.Contains("FAIL: Timeout", output);
        Assert.DoesNotContain("SUCCES", output);
    }

    [Fact]
    public void ImageResourceReadFromAFileKeepsAllItsBytes()
    {
        string path = Path.Combine(InputFolder(), "picture.png");
        byte[] bytes = new byte[6000];
        new Random(1).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        using (var stream = File.OpenRead(path))
        {
            var image = (RallaRen.Silverlight.ImageResource)RallaRen.Silverlight.Resource.Create(RallaRen.Silverlight.ResourceType.Image, stream);
            Assert.Equal(Convert.ToBase64String(bytes), image.Src);
        }
    }

    class OneItemThread : SequentialActionThread<string>
    {
        readonly Exception m_Failure;

        public OneItemThread(Exception failure) : base(new Queue<string>(new[] { "a.txt" }))
        {
            m_Failure = failure;
        }

        protected override void DoAction(string item)
        {
            if (m_Failure != null)
                throw m_Failure;
        }
    }

    [Fact]
    public void ItemWhoseHandlerRunsPastTheTimeoutIsReportedOnce()
    {
        foreach (var failure in new[] { null, new InvalidOperationException("Unsupported file format") })
        {
            var thread = new OneItemThread(failure);
            var events = new List<ActionFinishedEventArgs<string>>();
            var inHandler = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            thread.ActionFinished += (sender, e) =>
            {
                lock (events)
                    events.Add(e);
                if (!e.IsTimeout)
                {
                    inHandler.Set();
                    release.WaitOne(5000);
                }
            };

            thread.Start();
            Assert.True(inHandler.WaitOne(5000));
            thread.AbortCurrentActionIfTimeout(TimeSpan.Zero);
            release.Set();
            thread.Wait();

            var finished = Assert.Single(events);
            Assert.False(finished.IsTimeout);
            Assert.Same(failure, finished.Error);
        }
    }

    static string Normalize(string text)
    {
        return string.Join(" ", text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
