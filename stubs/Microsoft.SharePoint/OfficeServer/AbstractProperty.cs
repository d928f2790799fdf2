// Stand-in for SharePoint's server object model: the content enrichment property base type
// (Microsoft.Office.Server.Search.ContentProcessingEnrichment), which the host hands to plugins.
namespace Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes
{
    public abstract class AbstractProperty
    {
        public string Name { get; set; }

        public abstract object ObjectValue { get; set; }
    }
}
