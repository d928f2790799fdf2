using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using RallaRen.Cews.Tika;
using RallaRen.ContentProcessing;
using Xunit;

namespace ContentProcessing.Tests
{
    public class TikaCewsTests
    {
        [Fact]
        public void HostedServiceReturnsTheTextOfASubmittedFile()
        {
            // The TikaServer listens on 39418 and the service on 39419, so both ports must be
            // free.
            var tika = TikaServer.Program.Start("http://127.0.0.1:39418/");
            var host = new ServiceHost(typeof(TikaCews));
            host.AddServiceEndpoint(typeof(IContentProcessing), new BasicHttpBinding(), "http://127.0.0.1:39419/TikaCews.svc");
            host.Open();
            try
            {
                var client = new ChannelFactory<IContentProcessing>(new BasicHttpBinding(), "http://127.0.0.1:39419/TikaCews.svc").CreateChannel();
                var item = new Item
                {
                    RawData = Encoding.UTF8.GetBytes("Quarterly report: sales rose."),
                    ItemProperties = new List<AbstractProperty> { new Property<string> { Name = "FileExtension", Value = ".txt" } }
                };

                var result = client.ProcessItem(item);

                // Trim drops the whitespace the extracted text may carry around it.
                Assert.Equal("Quarterly report: sales rose.", result.ItemProperties.RetrieveAbstractPropertyStringValue("body").Trim());
                Assert.StartsWith("text/plain", result.ItemProperties.RetrieveAbstractPropertyStringValue("Content-Type"));

                var html = "<html><head><title>Q3</title><meta name=\"description\" content=\"Sales\"></head><body>Rose</body></html>";
                item.RawData = Encoding.UTF8.GetBytes(html);
                // The extension is given here without the leading dot, unlike ".txt" above.
                item.ItemProperties = new List<AbstractProperty> { new Property<string> { Name = "FileExtension", Value = "html" } };
                var page = client.ProcessItem(item).ItemProperties;
                Assert.Equal(new[] { "Q3", "Sales", "Rose" }, new[] { "HtmlTitle", "HtmlDescription", "body" }.Select(n => page.RetrieveAbstractPropertyStringValue(n).Trim()));

                // Empty raw data comes back as an error code with one Info log, not as a fault.
                var empty = client.ProcessItem(new Item { RawData = new byte[0], ItemProperties = new List<AbstractProperty>() });
                Assert.Equal((int)CustomErrorCode.RawDataIsEmpty, empty.ErrorCode);
                Assert.Equal(LogLevel.Info, empty.Logs.Single().Level);
            }
            finally
            {
                // The host closes before the TikaServer stops, even when an assert fails.
                host.Close();
                tika.Stop();
            }
        }
    }
}
