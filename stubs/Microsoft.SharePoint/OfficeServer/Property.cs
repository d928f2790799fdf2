// Stand-in for SharePoint's server object model: a typed content enrichment property
// (Microsoft.Office.Server.Search.ContentProcessingEnrichment), as the host creates them.
namespace Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes
{
    public class Property<T> : AbstractProperty
    {
        public T Value { get; set; }

        public override object ObjectValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
