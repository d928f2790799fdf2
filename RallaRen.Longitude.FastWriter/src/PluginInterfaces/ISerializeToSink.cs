using System.Collections.Generic;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;

namespace RallaRen.LongitudeCews.PluginInterfaces
{
    /// <summary>
    /// A plugin that persists the properties and raw data of a crawled item.
    /// </summary>
    public interface ISerializeToSink
    {
        ILogger Log { get; set; }

        string PreviewRepository { get; set; }

        string[] UrlProperties { get; set; }

        bool OverwriteExistingPreviewData { get; set; }

        void Persist(IEnumerable<AbstractProperty> props, byte[] rawData);
    }
}
