using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.LongitudeFetcherInterface
{
    /// <summary>
    /// Reads a document from its source. A fetcher is registered under a URL template and built
    /// with the parameters stored with that registration.
    /// </summary>
    public abstract class Fetcher
    {
        protected Fetcher()
            : this(new List<NameValuePair<string, object>>())
        {
        }

        protected Fetcher(List<NameValuePair<string, object>> parameters)
        {
            Parameters = parameters ?? new List<NameValuePair<string, object>>();
        }

        public List<NameValuePair<string, object>> Parameters { get; private set; }

        public abstract FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem);
    }

    /// <summary>
    /// Picks the fetcher for a document address.
    /// </summary>
    public interface IFetcherManager
    {
        Fetcher GetFetcherForUri(string documentUri);
    }
}
