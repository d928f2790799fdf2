/*
 * Tests the PDF converter end to end and several of its parsing pieces directly: the object
 * reader, the stream decompressor and axial shading. The converter is created once, lazily,
 * through ConverterManager and then reused. The parser tests run ASCII PDF syntax through
 * PDFReader.ReadBlock via Parse.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RallaRen;
using RallaRen.Converters;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace Pdf.Tests
{
    public class PdfConverterTests
    {
        /// <summary>
        /// Lazy defers registration to the first test that needs the converter and runs it once.
        /// Its default mode is thread-safe, so concurrent first uses do not register twice.
        /// </summary>
        internal static readonly Lazy<Converter> PdfConverter = new Lazy<Converter>(() =>
        {
            // Registered the way the conversion engine registers each converter type.
            PDFConverterInfo.Type.GetConstructor(Type.EmptyTypes).Invoke(null);
            // Registers the type with no listener types. GetConverter comes after it, once the
            // type is registered.
            ConverterManager.Instance.RegisterConverterListenerTypes(PDFConverterInfo.Type, new Type[0]);
            return ConverterManager.Instance.GetConverter(PDFConverterInfo.Type);
        });

        [Fact]
        public void ConvertsPdfToFixedPageWithItsWordsAndImage()
        {
            // sample.pdf is read from the data folder next to the test assembly.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.pdf");
            Document document;
            using (Stream stream = File.OpenRead(path))
            {
                document = PdfConverter.Value.ConvertToFixedDocument(stream, RequestParameters.FromPath(path), new SourceDocumentProfile());
            }

            // Assert.Single fails unless the document has exactly one page, and returns that page.
            Page page = Assert.Single(document.Pages);
            Assert.Contains(">Hello PDF world</text>", page.PageXml);
            Assert.Contains(">Quick brown</text>", page.PageXml);
            Assert.Contains(">WX</text>", page.PageXml);   // codes 1-2 through the font's ToUnicode CMap
            Assert.Contains("<img ", page.PageXml);
            Assert.Contains(page.PageResources, r => r.Type == ResourceType.Image);
            Assert.Contains(page.PageResources, r => r.Type == ResourceType.FontReference && Encoding.UTF8.GetString(r.Bytes).Contains("Arial"));
        }

        private static PDFObject Parse(string text)
        {
            return new PDFReader(new MemoryStream(Encoding.ASCII.GetBytes(text))).ReadBlock();
        }

        [Fact]
        public void ParsesDictionaryWithArrayOfReferencesNumbersAndEscapedName()
        {
            // In PDF names, #20 is a hex-escaped space, so /A#20B is the key "A B". /Nm is read as
            // that key's value, which is why no "Nm" key exists.
            var dict = (DictionaryObject)Parse("<< /Kids [3 0 R 4 0 R] /Count -2.5 /A#20B /Nm [1 2 3] >>");

            var kids = (ArrayObject)dict.GetValue("Kids");
            Assert.Equal(2, kids.Count);
            // IndirectRef is compared by value, object 3 generation 0.
            Assert.Equal(new IndirectRef(3, 0), kids[0]);
            Assert.Equal(4, ((IndirectRef)kids[1]).ObjNo);
            Assert.Equal(-2.5, ((NumericObject)dict.GetValue("Count")).Val);
            Assert.Equal("Nm", ((NameObject)dict.GetValue("A B")).Val);
            Assert.Null(dict.GetValue("Nm"));
        }

        [Fact]
        public void NumbersNotFollowedByRStayNumbers()
        {
            // The reader has to look two tokens ahead. "4 0 R" becomes one reference, while 1, 2
            // and 3 stay numbers, giving four elements.
            var array = (ArrayObject)Parse("[1 2 3 4 0 R]");

            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, array.Take(3).Select(o => ((NumericObject)o).Val));
            Assert.Equal(new IndirectRef(4, 0), array[3]);
            Assert.Equal(4, array.Count);
        }

        [Fact]
        public void FlateStreamWithPngPredictorDecodesToItsRows()
        {
            // Two rows of three bytes: the first unfiltered (type 0), the second "up" (type 2).
            byte[] filtered = { 0, 10, 20, 30, 2, 1, 1, 1 };
            var compressed = new MemoryStream();
            // 0x78 0x9C is the zlib header. DeflateStream writes only raw deflate data, so the
            // header is written first.
            compressed.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            // leaveOpen is true so the MemoryStream stays usable after disposing the DeflateStream
            // flushes it.
            using (var deflate = new DeflateStream(compressed, CompressionMode.Compress, true))
            {
                deflate.Write(filtered, 0, filtered.Length);
            }
            // With Predictor 12 each row has a leading filter-type byte before its 3 columns. The
            // 8 filtered bytes are therefore 2 rows of 4.
            var dict = (DictionaryObject)Parse("<< /Filter [/FlateDecode] /DecodeParms [<< /Predictor 12 /Columns 3 >>] >>");
            var stream = new StreamObject(dict) { Content = compressed.ToArray() };

            // Row 1 (type 0) stays 10, 20, 30. Row 2 (type 2) adds the byte above to each byte:
            // 1+10=11, 1+20=21, 1+30=31.
            Assert.Equal(new byte[] { 10, 20, 30, 11, 21, 31 }, PDFDecompressor.DecompressObject(stream, stream.Content.Length));
        }

        [Fact]
        public void AxialShadingFillsWithItsFunctionColourHalfwayThroughTheDomain()
        {
            var doc = new PDFDocument();
            var shading = Parse("<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 1 0] " +
                                "/Function << /FunctionType 2 /Domain [0 1] /C0 [1 0 0] /C1 [0 0 1] /N 1 >> >>");

            var color = ShadingFactory.GetShadingObject(shading, doc, 792, new PDFResources(doc, null)).GetFillColor();

            // C0 is red and C1 is blue with N = 1, so halfway gives 0.5 of each. 0.5 × 255 =
            // 127.5, which becomes 127.
            Assert.Equal(new[] { 127, 0, 127 }, new int[] { color.R, color.G, color.B });
        }
    }
}
