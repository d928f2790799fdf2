/*
 * Checks FastXmlWriter and the Log4NetLogger it is given. Persist takes two properties and raw
 * bytes and must leave exactly one *.in XML file in the preview folder; the test reads that file's
 * CrawledProperty elements back by their propertyName attribute. The logger tests route log4net's
 * root to a MemoryAppender and read the events it caught.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;
using RallaRen.Longitude.FastWriter;
using Xunit;

namespace ContentProcessing.Tests
{
    public class FastXmlWriterTests
    {
        [Fact]
        public void PersistWritesCrawledPropertyXml()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A fresh folder under the temp path keeps GetFiles below from seeing any other run's
            // output; the Url property is expected back under the name "url".
            var writer = new FastXmlWriter { Log = new Log4NetLogger(), PreviewRepository = folder, UrlProperties = new[] { "Path ", "url" } };
            var raw = new byte[] { 10, 20, 30, 40, 50 };

            writer.Persist(new AbstractProperty[]
            {
                new Property<string> { Name = "Url", Value = "http://intranet/docs/report.docx?x=1" },
                new Property<string> { Name = "MimeType", Value = "application/msword" },
            }, raw);

            var doc = XDocument.Load(Directory.GetFiles(folder, "*.in").Single());
            var props = doc.Root.Elements("CrawledProperty").ToDictionary(e => (string)e.Attribute("propertyName"), e => e.Value);
            // The expected key order follows the elements in the file: the two source properties
            // become url and mime, and data and FileExtension are written between them.
            Assert.Equal(new[] { "url", "data", "FileExtension", "mime" }, props.Keys);
            Assert.Equal("http://intranet/docs/report.docx?x=1", props["url"]);
            Assert.Equal(Convert.ToBase64String(raw), props["data"]);
            // The extension comes from the URL's path with the query dropped: report.docx?x=1
            // gives docx.
            Assert.Equal("docx", props["FileExtension"]);
            Assert.Equal("application/msword", props["mime"]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ALoggerLeftToTheCollectorLeavesLoggingOn()
        {
            var appender = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(appender);
            // The logger is made on a thread that then ends, so this thread's stack holds no
            // reference to it; the collection and finalizer wait below can then finalize it before
            // the error is logged.
            var thread = new Thread(() => new Log4NetLogger());
            thread.Start();
            thread.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            log4net.LogManager.GetLogger(typeof(FastXmlWriterTests)).Error("still logged");
            Assert.Contains(appender.GetEvents(), e => e.RenderedMessage == "still logged");
        }

        [Fact]
        public void TraceEventTypesAreLoggedAtTheirOwnLevels()
        {
            var appender = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(appender);
            var logger = new Log4NetLogger();
            logger.Log("info", System.Diagnostics.TraceEventType.Information);
            logger.Log("verbose", System.Diagnostics.TraceEventType.Verbose);
            logger.Log("warning", System.Diagnostics.TraceEventType.Warning);

            // Verbose has no level of its own in log4net and is expected to arrive as Debug.
            var levels = appender.GetEvents().ToDictionary(e => e.RenderedMessage, e => e.Level);
            Assert.Equal(log4net.Core.Level.Info, levels["info"]);
            Assert.Equal(log4net.Core.Level.Debug, levels["verbose"]);
            Assert.Equal(log4net.Core.Level.Warn, levels["warning"]);
        }
    }
}
