using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace RallaRen.LongitudePreviewServices.Logger.ServiceLocation
{
    public enum InstantiationType
    {
        AsNewObject
    }

    /// <summary>
    /// Maps a key (for fetchers, a URL template such as "file://*") of a contract type to the type
    /// that implements it, with the parameters its constructor gets.
    /// </summary>
    public class TypeMapping
    {
        public string Key { get; set; }

        public string FromAssembly { get; set; }

        public string FromType { get; set; }

        public string ToAssembly { get; set; }

        public string ToType { get; set; }

        public InstantiationType InstantiationType { get; set; }

        public List<NameValuePair<string, object>> Parameters { get; set; } = new List<NameValuePair<string, object>>();
    }
}
