/*
 * Runs sample .doc and .ppt files through the shared Engine and checks that the first page's
 * markup holds each file's text.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace BinaryFormats.Tests
{
    public class BinaryConverterTests
    {
        [Fact]
        public void DocBecomesPagesHoldingItsText()
        {
            Document doc = Engine.Convert("hello.doc");

            Assert.NotEmpty(doc.Pages);
            Assert.Contains("Hello compound world", doc.Pages[0].PageXml);
        }

        [Fact]
        public void PptBecomesPagesHoldingItsText()
        {
            Document doc = Engine.Convert("deck.ppt");

            Assert.NotEmpty(doc.Pages);
            // The text box's words, and the text inside the rectangle shape.
            Assert.Contains("Hello slide text", doc.Pages[0].PageXml);
            // The angle brackets make the check match "Box" only as the whole content of an
            // element.
            Assert.Contains(">Box<", doc.Pages[0].PageXml);
        }
    }
}
