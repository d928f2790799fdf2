/*
 * Tests two kinds of preprocessing plug-in. XmlPlugin is set up from a settings element that picks
 * an XSLT stylesheet by matching a regular expression against the document URL, and it is then
 * asked to convert a file. An office-interop plug-in subclass is checked for the error it raises
 * about its ProgID. Plugin() is the shared setup: it writes the stylesheet into a per-test temp
 * folder, loads the settings, attaches the input file and a logger that feeds the errors list,
 * which the error test then inspects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing;
using RallaRen.Preprocessing.Plugins;
using RallaRen.Preprocessing.Wrappers;
using Xunit;

namespace Preprocessing.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder, named
        /// from a GUID in "N" format (32 hex digits, no hyphens).
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pre" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Filled by the logger installed in Plugin(), and empty at the start of each test for the
        /// same per-instance reason.
        /// </summary>
        private readonly List<string> errors = new List<string>();

        private XmlPlugin Plugin(string url, string file)
        {
            var xslt = Path.Combine(dir, "books.xslt");
            // The stylesheet emits plain text: the title attribute of every book under the books
            // root, each followed by a semicolon, so two books give "Emma;Ulysses;".
            File.WriteAllText(xslt, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='text'/>"
                + "<xsl:template match='/'><xsl:for-each select='books/book'><xsl:value-of select='@title'/>;</xsl:for-each></xsl:template></xsl:stylesheet>");
            var settings = new XmlDocument();
            // The C# "\\." reaches the regex as "\.", a literal dot, and "$" anchors the match at
            // the end of the URL, so only URLs with a books path segment ending in ".xml" select
            // this stylesheet.
            settings.LoadXml($"<Settings><StyleSheets><StyleSheet Name='Books' RegExp='/books/.*\\.xml$' Path='{xslt}' /></StyleSheets></Settings>");
            var plugin = new XmlPlugin { InputFile = new InputFile { DocumentUrl = url, FilePath = file } };
            plugin.LoadSettings(settings.DocumentElement);
            // Only the exception's Message is recorded, not the message argument; Info output is
            // dropped.
            plugin.InitializeLogging(new Logger { Error = (message, ex) => errors.Add(ex.Message), Info = (m, ex) => { } });
            return plugin;
        }

        [Fact]
        public void XmlPluginTransformsWithTheMatchingStyleSheet()
        {
            var xml = Path.Combine(dir, "list.xml");
            File.WriteAllText(xml, "<books><book title='Emma'/><book title='Ulysses'/></books>");
            using (var reader = new StreamReader(Plugin("http://site/books/list.xml", xml).ConvertToSupportedFormat()))
            {
                Assert.Equal("Emma;Ulysses;", reader.ReadToEnd());
            }
        }

        [Fact]
        public void XmlPluginErrorsNameTheirCode()
        {
            // No stylesheet matches this URL, so the conversion is expected to return null.
            // Because the errors list later holds a single entry, this call must log nothing.
            Assert.Null(Plugin("http://site/other/list.xml", "none.xml").ConvertToSupportedFormat());

            // This URL matches, but the file does not exist, so the conversion is expected to
            // throw instead of returning null.
            var ex = Assert.Throws<PreprocessingException>(() => Plugin("http://site/books/list.xml", Path.Combine(dir, "none.xml")).ConvertToSupportedFormat());
            Assert.Equal("XmlPlugin", ex.Plugin);
            // The exception message is the logged text followed by " HRESULT:" and a code name,
            // while the log receives the bare text (next assertion).
            Assert.Equal("Invalid input parameters HRESULT:COR_E_EXCEPTION", ex.Message);
            Assert.Equal(new[] { "Invalid input parameters" }, errors);
        }

        /// <summary>
        /// A minimal subclass: only the ProgID handed to the base constructor matters to the test,
        /// and the overrides just return fixed values or null.
        /// </summary>
        private class WordPlugin : AbstractOfficeInteropPlugin
        {
            public WordPlugin() : base("Word.Application") { }
            public override IEnumerable<string> SupportedExtensions => new[] { ".doc" };
            public override string PluginName => "Word";
            public override InputFormat OutputFormat => InputFormat.Pdf;
            public override Stream ConvertToSupportedFormat() => null;
            public override object LocalOutputFormat(InputFormat outputFormat) => null;
        }

        [Fact]
        public void OfficePluginWithoutTheApplicationReportsIt()
        {
            // HandleError is called with no conversion at all, and the expected message quotes the
            // constructor's ProgID with the same HRESULT suffix as XmlPlugin's errors.
            var ex = Assert.Throws<PreprocessingException>(() => new WordPlugin().HandleError());
            Assert.Equal("Missing component to handle Prog ID 'Word.Application' HRESULT:COR_E_EXCEPTION", ex.Message);
        }
    }
}
