/*
 * Re-exposes the aliased base SharePoint fetcher in this namespace; the constructor hands its
 * name-value parameters straight to the base class and adds nothing.
 */
using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using WebSiteFetcher = RallaRen.LongitudePreviewServices.LongitudeSharePointFetcher.SharePointFetcher;

namespace SmartPreviewService.Fetchers
{
    public class SharePointFetcher : WebSiteFetcher
    {
        public SharePointFetcher(List<NameValuePair<string, object>> parameters) : base(parameters)
        { }
    }
}
