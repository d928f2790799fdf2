/*
 * Picks the Fetcher that handles a document URI by building fetchers from the existing
 * configuration and matching their URL prefixes. GetAvailableFetchers reads the configuration and
 * passes it to ExtractFetchersFromConfig, which calls ExtractFetcherInstance for each entry: load
 * the assembly, find the class, decrypt its settings and hand the parsed parameters to the
 * constructor. The list is rebuilt on every lookup, so each call re-reads configuration and
 * creates fresh fetcher instances. Failures are logged and rethrown.
 */
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;

namespace SmartPreviewService.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using SmartPreview.Common.Utils;

    using SmartPreviewService.Logging;

    /// <summary>
    /// Contains the methods that manage the incoming information, processed by the Fetchers.
    /// </summary>
    public class O365FetcherManager : IFetcherManager
    {
        /// <summary>
        /// Gets the appropriate Fetcher class instance to be used for a given document URL.
        /// </summary>
        /// <param name="documentUri">Longitude document URI that we're going to preview.</param>
        /// <returns></returns>
        public Fetcher GetFetcherForUri(string documentUri)
        {
            // A malformed or relative URI throws here, before configuration is read, and outside
            // the try block, so it is not logged.
            var longitudeUri = new Uri(documentUri);
            Fetcher fetcher = null;

            try
            {
                var availableFetchers = GetAvailableFetchers();
                fetcher = availableFetchers
                    .FirstOrDefault(a => documentUri.StartsWith(a.Key, StringComparison.InvariantCultureIgnoreCase))
                    .Value;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[O365FetcherManager] error: ", ex);
                throw;
            }
            return fetcher;
        }

        public Fetcher GetFetcherForUriPrefix(string prefix)
        {
            Fetcher fetcher = null;

            try
            {
                var availableFetchers = GetAvailableFetchers();
                // Unlike GetFetcherForUri, the whole prefix must equal a key, ignoring case; keys
                // are trimmed but the argument is not.
                fetcher = availableFetchers.FirstOrDefault(a => prefix.ToLower() == a.Key.ToLower()).Value;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[O365FetcherManager] error: ", ex);
                throw;
            }
            return fetcher;
        }

        /// <summary>
        /// Creates a List with the loaded Fetchers in the SharePoint server edition.
        /// </summary>
        /// <returns></returns>
        public List<NameValuePair<string, Fetcher>> ExtractFetchersFromConfig(configuration config)
        {
            var fetchers = new List<NameValuePair<string, Fetcher>>();

            foreach (configurationFetcher configFetcher in config.Fetchers)
            {
                var fetcher = ExtractFetcherInstance(configFetcher);
                // Entries whose class is not found in the assembly come back null and are left out
                // without error.
                if (fetcher != null)
                    fetchers.Add(new NameValuePair<string, Fetcher>(configFetcher.urlPrefix.Trim(), fetcher));
            }

            // Descending string order places each prefix after any shorter prefix it begins with,
            // giving longest-match-first lookups.
            fetchers = fetchers.OrderByDescending(f => f.Key).ToList();

            return fetchers;
        }

        public Fetcher ExtractFetcherInstance(configurationFetcher configFetcher)
        {
            Fetcher fetcher = null;
            try
            {
                Assembly asm = Assembly.Load(configFetcher.assembly);
                if (asm != null)
                {
                    Type typeObj = asm.GetType(configFetcher.className);
                    if (typeObj != null)
                    {
                        // The constructor is chosen by the types of the parameters parsed from the
                        // decrypted settings; no match, or a type not derived from Fetcher, throws
                        // and is logged below.
                        var settings = SingleServerEncryptor.Decrypt(configFetcher.settings);

                        fetcher = (Fetcher)Activator.CreateInstance(typeObj, Util.GetParameters(settings));
                    }
                }
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[O365FetcherManager] error: ", ex);
                throw;
            }
            return fetcher;
        }

        /// <summary>
        /// Gets a List with the loaded Fetchers in the SharePoint server edition.
        /// </summary>
        /// <returns></returns>
        public List<NameValuePair<string, Fetcher>> GetAvailableFetchers()
        {
            var config = Util.GetExistingConfiguration(false);

            return ExtractFetchersFromConfig(config);
        }

    }
}
