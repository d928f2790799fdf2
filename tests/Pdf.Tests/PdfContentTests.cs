/*
 * Writes minimal one-page PDFs as text, converts them with the shared PdfConverter and checks
 * either the page XML or the single image the page yields. BuildPdf lays out the catalog, page
 * tree, page, the caller's objects and the content stream, with a matching cross-reference table.
 * ConvertImage places one image on such a page. Other tests feed function dictionaries and
 * ToUnicode maps straight to their parsers. The calculator tests share the inputs 0.2 and 0.8
 * through CalculatorFunctionValue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RallaRen;
using RallaRen.Converters;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace Pdf.Tests
{
    public class PdfContentTests
    {
        private static Page Convert(byte[] pdf)
        {
            using (Stream stream = new MemoryStream(pdf))
            {
                // Expects exactly one page and returns it; the path only names the request.
                return Assert.Single(PdfConverterTests.PdfConverter.Value.ConvertToFixedDocument(stream, RequestParameters.FromPath("/tmp/test.pdf"), new SourceDocumentProfile()).Pages);
            }
        }

        /// <summary>
        /// A one-page PDF: objects 1-3 are the catalog (with catalogExtra), the page tree and the
        /// page (with its content and pageResources); extra objects are numbered from 4.
        /// </summary>
        private static byte[] BuildPdf(string content, string pageResources, string catalogExtra, params string[] extra)
        {
            // The content stream always follows the caller's objects, so its number is
            // extra.Length + 4: with two extra objects it is 6.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R " + catalogExtra + " >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << " + pageResources + " >> /Contents " + (extra.Length + 4) + " 0 R >>",
            };
            objects.AddRange(extra);
            objects.Add(StreamObject("", content));
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each offset is taken before its object is written, so it points at that object's
                // "n 0 obj" line.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The table starts at object 0, the head of the free list with generation 65535, so it
            // and /Size have one more entry than there are objects.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                // A 10-digit offset and a 5-digit generation, with the trailing space and newline,
                // make each entry 20 bytes.
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Latin-1 turns each character from \x00 to \xFF into one byte, so escaped binary data
            // survives and the offsets and /Length values, counted in characters, match the bytes.
            return Encoding.GetEncoding("iso-8859-1").GetBytes(pdf.ToString());
        }

        private static string StreamObject(string dictionary, string data)
        {
            return "<< " + dictionary + " /Length " + data.Length + " >>\nstream\n" + data + "\nendstream";
        }

        /// <summary>
        /// Converts a page painting one image (object 4, with any helper objects after it) and
        /// returns that image as the converter wrote it.
        /// </summary>
        private static Bitmap ConvertImage(params string[] objects)
        {
            // The matrix maps the unit image square to 100 by 100 points at 50, 50 on the 200 by
            // 200 page.
            Page page = Convert(BuildPdf("q 100 0 0 100 50 50 cm /Im1 Do Q", "/XObject << /Im1 4 0 R >>", "", objects));
            Resource image = Assert.Single(page.PageResources, r => r.Type == ResourceType.Image);
            return new Bitmap(new MemoryStream(image.Bytes));
        }

        [Fact]
        public void Aes256Revision6DocumentIsDecrypted()
        {
            // Empty user password, AESV3 crypt filter, /R 6 (PDF 2.0).
            Page page = Convert(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "aes256.pdf")));

            Assert.Contains(">Secret text</text>", page.PageXml);
        }

        [Fact]
        public void NamedDestinationInNameTreeRootWithDirectArrayBecomesBookmark()
        {
            // The Dests name tree root holds its Names array directly, with no Kids, and the
            // destination is a direct array rather than a reference.
            byte[] pdf = BuildPdf("0 0 m 10 10 l S", "", "/Names 4 0 R",
                "<< /Dests 5 0 R >>",
                "<< /Names [(chapter1) [3 0 R /Fit]] >>");

            Assert.Contains("<bookmark ", Convert(pdf).PageXml);
        }

        [Fact]
        public void PathEndingWithCloseAndStrokeIsClosed()
        {
            string xml = Convert(BuildPdf("10 10 m 100 10 l 100 100 l s\n", "", "")).PageXml;

            // s closes the path before stroking, so the two drawn segments gain a third back to
            // the start at 10, 10.
            Assert.Equal(3, Regex.Matches(xml, "<line-to ").Count);
            Assert.Contains("<line-to x2=\"10\" y2=\"10\"", xml);
        }

        [Fact]
        public void XObjectNameEndingInHexEscapeIsPainted()
        {
            // #31 in a PDF name is the byte 0x31, the digit 1, so /Im#31 names the resource /Im1.
            byte[] pdf = BuildPdf("q 100 0 0 100 50 50 cm /Im#31 Do Q", "/XObject << /Im1 4 0 R >>", "",
                StreamObject("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", "\x20\xE0"));

            Assert.Contains("<img ", Convert(pdf).PageXml);
        }

        [Fact]
        public void StitchingFunctionMapsEachSubdomainThroughItsEncode()
        {
            var function = PDFFunction.Create(new PDFReader(new MemoryStream(Encoding.ASCII.GetBytes(
                "<< /FunctionType 3 /Domain [0 1] /Bounds [0.5] /Encode [0 1 1 0] /Functions [" +
                "<< /FunctionType 2 /Domain [0 1] /C0 [0] /C1 [1] /N 1 >> << /FunctionType 2 /Domain [0 1] /C0 [0] /C1 [1] /N 1 >>] >>"))).ReadBlock(),
                new PDFDocument());

            // Bounds [0.5] splits the domain in two: 0.25 lies in the first half, which Encode [0
            // 1] maps to 0 to 1, giving 0.5; 0.6 lies in the second, where (0.6 - 0.5) / 0.5 = 0.2
            // and Encode [1 0] reverses that to 0.8.
            Assert.Equal(0.5, function.GetFunctionValue(0.25)[0], 6);
            Assert.Equal(0.8, function.GetFunctionValue(0.6)[0], 6);
        }

        /// <summary>The first output of a type 4 function with the inputs 0.2 and 0.8 (pushed in order, so 0.8 is on top).</summary>
        private static double CalculatorFunctionValue(string body)
        {
            // PDFReader reads only the dictionary, and the body is set as the stream content; the
            // Domain gives two inputs and the Range one output.
            return PDFFunction.Create(new StreamObject((DictionaryObject)new PDFReader(new MemoryStream(Encoding.ASCII.GetBytes(
                "<< /FunctionType 4 /Domain [0 1 0 1] /Range [0 1] /Length " + body.Length + " >>"))).ReadBlock()) { Content = Encoding.ASCII.GetBytes(body) },
                new PDFDocument()).GetFunctionValue(new[] { 0.2, 0.8 })[0];
        }

        [Fact]
        public void CalculatorFunctionKeepsTheStackOrderThroughIfAndIfelse()
        {
            // The inputs 0.2 and 0.8 are pushed in order, so 0.8 is on top.
            Assert.Equal(0.2, CalculatorFunctionValue("{ true { pop } if }"), 6);
            // In the true case, pop removes 0.8 and leaves 0.2; here exch gives 0.8 0.2, and pop
            // leaves 0.8.
            Assert.Equal(0.8, CalculatorFunctionValue("{ false { pop } { exch pop } ifelse }"), 6);
        }

        [Fact]
        public void CalculatorFunctionRunsAProcedureNestedInAnIfProcedure()
        {
            // The inner ifelse runs inside the outer if and takes the exch pop branch, leaving
            // 0.8.
            Assert.Equal(0.8, CalculatorFunctionValue("{ true { false { pop } { exch pop } ifelse } if }"), 6);
        }

        [Fact]
        public void CalculatorFunctionComparesWithGe()
        {
            // pop drops 0.8 and dup gives 0.2 0.2; since 0.2 ge 0.2 is true, the first branch
            // pushes 1.
            Assert.Equal(1, CalculatorFunctionValue("{ pop dup ge { 1 } { 0 } ifelse }"), 6);
        }

        [Fact]
        public void CalculatorFunctionReadsDotDecimalsUnderACommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so reading 0.5 by the current culture would
            // misread it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Once 0.8 is popped, 0.2 times 0.5 leaves 0.1.
                Assert.Equal(0.1, CalculatorFunctionValue("{ pop 0.5 mul }"), 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CalculatorFunctionReadsABodyWrittenOverSeveralLines()
        {
            Assert.Equal(0.1, CalculatorFunctionValue("{\r\npop\r\n0.5 mul\r\n}"), 6);
        }

        [Fact]
        public void CalculatorFunctionAtanGivesAnAngleFrom0To360()
        {
            // Both inputs are popped; atan of -1 over 1 gives 315 degrees, and 315 / 360 = 0.875,
            // where an angle from -180 to 180 would give -0.125.
            Assert.Equal(0.875, CalculatorFunctionValue("{ pop pop -1 1 atan 360 div }"), 6);
        }

        [Fact]
        public void RawRgbImagesWithFourAndOneBitSamplesKeepTheirColours()
        {
            // 4 bits: red then blue, the samples F 0 0 | 0 0 F packed as F0 00 0F.
            Bitmap fourBit = ConvertImage(StreamObject("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 4", "\xF0\x00\x0F"));
            // A 4-bit sample of F is the top of its range, so it becomes 255.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), fourBit.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), fourBit.GetPixel(1, 0).ToArgb());

            // 1 bit: white then green, the bits 111 010 packed as E8.
            Bitmap oneBit = ConvertImage(StreamObject("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 1", "\xE8"));
            Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), oneBit.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), oneBit.GetPixel(1, 0).ToArgb());
        }

        [Fact]
        public void ImageWithSmallerSoftMaskIsPainted()
        {
            Bitmap image = ConvertImage(
                StreamObject("/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask 5 0 R", new string('\xFF', 12)),
                StreamObject("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", "\x80"));

            Assert.Equal(2, image.Width);
            // The 1 by 1 mask is stretched over the 2 by 2 image, so even the far corner takes its
            // 0x80 alpha.
            Assert.Equal(0x80, image.GetPixel(1, 1).A);
        }

        [Fact]
        public void IndexedGrayImageUsesTheLastPaletteEntry()
        {
            Bitmap image = ConvertImage(
                StreamObject("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace [/Indexed /DeviceGray 1 5 0 R] /BitsPerComponent 8", "\x00\x01"),
                StreamObject("", "\xFF\x00"));

            Assert.Equal(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), image.GetPixel(1, 0).ToArgb());
        }

        [Fact]
        public void LabImageSamplesAreScaledToTheRange()
        {
            // The samples 80 80 80 are L 50.2, a and b 0.4 in the range -100 to 100: nearly the a = b = 0 grey.
            const string lab = "[/Lab << /WhitePoint [0.9505 1 1.089] /Range [-100 100 -100 100] >>]";
            Color grey = PDFColor.CieLABtoRGB(0x80 / 2.55, 0, 0, new PDFColorSpaceLabParameters { Xw = 0.9505, Zw = 1.089 });
            Bitmap direct = ConvertImage(StreamObject("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace " + lab + " /BitsPerComponent 8", "\x80\x80\x80"));
            Bitmap indexed = ConvertImage(StreamObject("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace [/Indexed " + lab + " 0 <808080>] /BitsPerComponent 8", "\x00"));
            foreach (Color pixel in new[] { direct.GetPixel(0, 0), indexed.GetPixel(0, 0) })
            {
                // Each channel may differ by 2 from the grey computed directly, for both the
                // direct and the indexed image.
                Assert.InRange(pixel.R, grey.R - 2, grey.R + 2);
                Assert.InRange(pixel.G, grey.G - 2, grey.G + 2);
                Assert.InRange(pixel.B, grey.B - 2, grey.B + 2);
            }
        }

        [Fact]
        public void CcittImageWithoutBitsPerComponentIsDecoded()
        {
            // Group 4 data of a 16 x 8 image whose left half is black, then EOFB.
            Bitmap image = ConvertImage(StreamObject("/Type /XObject /Subtype /Image /Width 16 /Height 8 /ColorSpace /DeviceGray /Filter /CCITTFaxDecode /DecodeParms << /K -1 /Columns 16 /Rows 8 >>",
                "\u0026\u00A2\u00FF\u00FF\u00FE\u0000\u0020\u0002"));

            Assert.Equal(16, image.Width);
            // The pixels at the left and right edges of a middle row must differ.
            Assert.NotEqual(image.GetPixel(0, 4).ToArgb(), image.GetPixel(15, 4).ToArgb());
        }

        [Fact]
        public void TilingPatternWithoutMatrixFillsThePath()
        {
            // The pattern has no /Matrix, and its cell paints a blue 5 by 5 square within a 10 by
            // 10 step.
            byte[] pdf = BuildPdf("/Pattern cs /P0 scn 10 10 100 100 re f\n", "/Pattern << /P0 4 0 R >>", "",
                StreamObject("/Type /Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 10 10] /XStep 10 /YStep 10 /Resources << >>", "0 0 1 rg 0 0 5 5 re f\n"));

            Assert.Contains("<pattern", Convert(pdf).PageXml);
        }

        [Fact]
        public void ToUnicodeBfcharWithNameValueEndsParsing()
        {
            // The parse runs on a task with a 10 second limit, so a parser that loops on the name
            // value fails the test instead of hanging.
            var parse = System.Threading.Tasks.Task.Run(() => new ToUnicodeMap(new StringReader(
                "1 begincodespacerange <00> <FF> endcodespacerange\n2 beginbfchar\n<01> <0041>\n<02> /space\nendbfchar\n")));

            Assert.True(parse.Wait(10000));
            // The <01> entry read before the name value is kept, keyed by code 1.
            Assert.Equal("0041", parse.Result.ParsedTable[1]);
        }
    }
}
