/*
 * Wraps raw file bytes, a Filename property and any optional string properties into one item,
 * sends it to the service at the given URL over a new channel, and returns the processed result.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using RallaRen.ContentProcessing;

namespace RallaRen.Longitude.CewsWrapper
{
    /// <summary>A search result item's properties, sent with its file to the content enrichment service.</summary>
    public class CewsItemProperties
    {
        public string Filename { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>Sends a file to the content enrichment web service (IContentProcessing) at a URL.</summary>
    public class CewsServiceWrapper
    {
        public ProcessedItem ProcessItem(string serviceUrl, byte[] data, CewsItemProperties properties)
        {
            var item = new Item
            {
                RawData = data,
                ItemProperties = new List<AbstractProperty> { new Property<string> { Name = "Filename", Value = properties.Filename } }
            };
            // Extra properties are appended after Filename, so a key also named Filename becomes a
            // second entry rather than replacing the first.
            if (properties.Properties != null)
                item.ItemProperties.AddRange(properties.Properties.Select(p => (AbstractProperty)new Property<string> { Name = p.Key, Value = p.Value }));

            // The receive limit is raised to int.MaxValue so large processed results are not
            // rejected by the binding's default size limit.
            var factory = new ChannelFactory<IContentProcessing>(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(serviceUrl));
            try
            {
                return factory.CreateChannel().ProcessItem(item);
            }
            finally
            {
                // The factory is aborted after each call, whether ProcessItem returned or threw.
                factory.Abort();
            }
        }
    }
}
