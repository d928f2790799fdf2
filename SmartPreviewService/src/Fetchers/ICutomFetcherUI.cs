/*
 * Internal contract for fetchers with their own settings UI. It builds a web control from a
 * fetcher's configuration and turns a prefix, the posted parameters and optional existing settings
 * into a settings string.
 */
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;
using SmartPreviewService.Logging;
using SmartPreviewService.Providers;

namespace SmartPreviewService.Fetchers
{
    internal interface ICutomFetcherUI
    {
        Control BuildCustomControl(configurationFetcher fetcherConfig);
        string ExtractSettings(string prefix, NameValueCollection parameters, List<NameValuePair<string, object>> existingSettings = null);
    }
}
