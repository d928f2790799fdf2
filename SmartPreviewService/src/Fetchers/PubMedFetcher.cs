/*
 * Downloads the XML record for a PMC article or a PubChem compound named by a search URL and
 * returns it as an in-memory stream with a file name. GetSearchItemData classifies the URL with
 * GetTypeFromUrl and builds a query URL from the id with GetRequestUrl. It then copies the HTTP
 * response body into a MemoryStream, logs it, and names it from the content-disposition header
 * through GetFileNameFromHeader. The API key read by the parameterised constructor is appended to
 * every request URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers
{
    public class PubMedFetcher : Fetcher
    {
        // api key to avoid traffic limitation - https://ncbiinsights.ncbi.nlm.nih.gov/2017/11/02/understanding-api-keys/
        private string _apiKey;
        private readonly string PMC_MARKER = "pmc";
        private readonly string PUBCHEM_MARKER = "pubchem";

        public PubMedFetcher(List<NameValuePair<string, object>> parameters):base(parameters)
        {
            // find apikey parameter
            foreach (var parameter in parameters)
            {
                // The key match ignores case and the first matching entry wins; a value that is
                // not a string leaves the key null. With the parameterless constructor or no
                // match, the key interpolates as an empty api_key value.
                if (parameter.Key.ToLower() == "apikey" || parameter.Key.ToLower() == "api_key")
                {
                    _apiKey = parameter.Value as string;
                    break;
                }                
            }
        }

        public PubMedFetcher() {}

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            if (string.IsNullOrWhiteSpace(requestItem.SearchUri))
            {
                throw new FetcherInputDataException("[PubMedFetcher] Search Uri is not passed or has incorrect value passed in.");
            }

            FetcherItemResponseMessage itemData;
            try
            {
                itemData = new FetcherItemResponseMessage { FileByteStream = new MemoryStream() };

                string itemType = GetTypeFromUrl(requestItem.SearchUri);
                // An empty type or a null request URL both mean the URL is unsupported. These
                // exceptions are caught below, logged and rethrown in the same way as network
                // failures.
                if (string.IsNullOrEmpty(itemType))
                    throw new Exception($"Unsupported URL received - {requestItem.SearchUri}");

                string requestUrl = GetRequestUrl(itemType, requestItem.SearchUri);
                if (string.IsNullOrEmpty(requestUrl))
                    throw new Exception($"Unsupported URL received - {requestItem.SearchUri}");

                var webRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
                using (var response = webRequest.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        responseStream.CopyTo(itemData.FileByteStream);
                    }
                    
                    itemData.FileByteStream.Position = 0;
                    // The whole body is logged, then the stream is rewound so the consumer reads
                    // from the start. The reader is not disposed, because disposing a StreamReader
                    // also closes the MemoryStream under it.
                    var reader = new StreamReader(itemData.FileByteStream);
                    PreviewLogger.Instance.Info(reader.ReadToEnd());
                    itemData.FileByteStream.Position = 0;

                    // GetValues returns null when the header is absent, which leads to the GUID
                    // fallback name.
                    string fileName = response.Headers.GetValues("content-disposition") != null
                        ? GetFileNameFromHeader(response.Headers.GetValues("content-disposition").FirstOrDefault())
                        : null;
                    
                    // Example: with no usable header, a PMC fetch gets "pmc_" plus 32 hex digits
                    // plus ".xml"; a header name "PMC7142106.xml" becomes "pmc_PMC7142106.xml".
                    if (fileName == null)
                    {
                        fileName = itemType + "_" + Guid.NewGuid().ToString("N") + ".xml";    
                    }
                    else
                    {
                        fileName = itemType + "_" + fileName;    
                    }
                    
                    itemData.MetaData = new FetcherItemMetaData(fileName);
                }
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error($"[PubMedFetcher][GetSearchItemData] Fetcher failed to retrieve information for document: {requestItem.SearchUri}", ex);
                throw ex;
            }

            return itemData;
        }

        private string GetRequestUrl(string itemType, string searchUri)
        {
            // https://www.ncbi.nlm.nih.gov/pmc/tools/developers/#efetch
            if (itemType == PMC_MARKER)
            {
                // Exactly two parts are required, so a URL with no "articles/", or with it twice,
                // falls through to return null.
                var pmcIdSet = searchUri.Split(new string[] { "articles/"}, StringSplitOptions.RemoveEmptyEntries);
                if (pmcIdSet.Length == 2)
                {
                    // in that string - PMC7142106/?report=reader - skipping anything after '/'
                    var pmcId = pmcIdSet[1].Split('/')[0];
                    return $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/efetch.fcgi?db=pmc&id={pmcId}&retmode=xml&api_key={_apiKey}";
                }
            }
            // https://ncbiinsights.ncbi.nlm.nih.gov/2019/10/24/pubchem-database-update-6/
            if (itemType == PUBCHEM_MARKER)
            {
                // Same rule as the PMC branch: a path ending "compound/2606/" yields cid "2606",
                // while no "compound/" or several of them yield null.
                var cidSet = searchUri.Split(new[] { "compound/" }, StringSplitOptions.RemoveEmptyEntries);
                if (cidSet.Length == 2)
                {
                    // in that string - 2606/?report=reader - skipping anything after '/'
                    var cid = cidSet[1].Split('/')[0];
                    return $"https://pubchem.ncbi.nlm.nih.gov/rest/pug_view/data/compound/{cid}/XML?api_key={_apiKey}";
                }    
            }           

            // unsupported url
            return null;
        }

        private static string GetFileNameFromHeader(string contentDisposition)
        {
            if (string.IsNullOrWhiteSpace(contentDisposition))
            {
                return null;
            }
            
            // eg. attachment; filename=PMC7142106.xml; filename*=UTF-8''PMC7142106.xml
            if (contentDisposition.Split(';').SingleOrDefault(directive => directive.Trim().StartsWith("filename=")) != null)
            {
                return contentDisposition
                    .Split(';')
                    .SingleOrDefault(directive => directive.Trim().StartsWith("filename="))
                    .Split('=')
                    .LastOrDefault()
                    ?.Trim('"');
            }

            return null;
        }

        private string GetTypeFromUrl(string url)
        {
            // "pmc" is tested first, so a URL containing both markers is treated as PMC. Each test
            // is a substring match anywhere in the lower-cased URL.
            if (url.ToLower().Contains(PMC_MARKER))
            {
                return PMC_MARKER;
            }

            if (url.ToLower().Contains(PUBCHEM_MARKER))
            {
                return PUBCHEM_MARKER;                
            }

            return string.Empty;
        }
    }
}
