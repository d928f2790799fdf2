using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace SmartPreviewService.Fetchers
{
    public class SharePointFetcher : WebSiteFetcher
    {
        public SharePointFetcher(List<NameValuePair<string, object>> parameters) : base(parameters)
        { }
    }
}
