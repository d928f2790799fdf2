using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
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
                return Assert.Single(PdfConverterTests.PdfConverter.Value.ConvertToFixedDocument(stream, RequestParameters.FromPath("/tmp/test.pdf"), new SourceDocumentProfile()).Pages);
            }
        }

        /// <summary>
        /// A one-page PDF: objects 1-3 are the catalog (with catalogExtra), the page tree and the
        /// page (with its content and pageResources); extra objects are numbered from 4.
        /// </summary>
        private static byte[] BuildPdf(string content, string pageResources, string catalogExtra, params string[] extra)
        {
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
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.GetEncoding("iso-8859-1").GetBytes(pdf.ToString());
        }

        private static string StreamObject(string dictionary, string data)
        {
            return "<< " + dictionary + " /Length " + data.Length + " >>\nstream\n" + data + "\nendstream";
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
            byte[] pdf = BuildPdf("0 0 m 10 10 l S", "", "/Names 4 0 R",
                "<< /Dests 5 0 R >>",
                "<< /Names [(chapter1) [3 0 R /Fit]] >>");

            Assert.Contains("<bookmark ", Convert(pdf).PageXml);
        }

        [Fact]
        public void PathEndingWithCloseAndStrokeIsClosed()
        {
            string xml = Convert(BuildPdf("10 10 m 100 10 l 100 100 l s\n", "", "")).PageXml;

            Assert.Equal(3, Regex.Matches(xml, "<line-to ").Count);
            Assert.Contains("<line-to x2=\"10\" y2=\"10\"", xml);
        }

        [Fact]
        public void XObjectNameEndingInHexEscapeIsPainted()
        {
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

            Assert.Equal(0.5, function.GetFunctionValue(0.25)[0], 6);
            Assert.Equal(0.8, function.GetFunctionValue(0.6)[0], 6);
        }
    }
}
