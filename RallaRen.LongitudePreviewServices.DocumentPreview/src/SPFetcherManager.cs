/*
 * Picks the Fetcher for a document URI by asking the SharePoint service locator for every Fetcher
 * type mapping. It chooses the mapping whose key, with asterisks trimmed, is the longest
 * case-insensitive prefix of the URI. On the way it logs at debug level how many fetchers are
 * installed and the details of each mapping, leaving out any parameter whose key is "password" in
 * any letter case. Errors inside the lookup are logged and then rethrown, so the caller still
 * receives them.
 */
#region Using Directives

using System;
using System.Linq;
using System.Collections.Generic;

using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.Longitude.Logging;

using RallaRen.Longitude.Logging.SharePoint;

using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.Logger.Collections;

#endregion

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public class SPFetcherManager : IFetcherManager
    {
        #region Constants and Fields

        private readonly ILongitudeLog m_Log;

        #endregion

        public SPFetcherManager()
        {
            m_Log = new ASLogManager().GetLogger(typeof(SPFetcherManager));
        }

        #region IFetcherManager Members

        public Fetcher GetFetcherForUri(string documentUri)
        {
            // Parsing happens here, outside the try block, so a malformed URI throws
            // UriFormatException without reaching the error log below.
            var uri = new Uri(documentUri);

            // The cast is also outside the try block: if the current locator is of another type,
            // InvalidCastException reaches the caller unlogged.
            var containerLocator = (ActivatingServiceLocator)SharePointServiceLocator.GetCurrent();

            // These instances are only counted for the debug line below; the fetcher actually
            // returned is resolved by key further down.
            IEnumerable<Fetcher> fetchers = containerLocator.GetAllInstances<Fetcher>();
            m_Log.Debug(string.Format("There are {0} fetchers installed", fetchers.Count()));

            try
            {
                Dictionary<string, TypeMapping> typemappings = containerLocator.GetTypeMappingsForType<Fetcher>();

                foreach (var mapping in typemappings)
                {
                    m_Log.Debug(string.Format("Key: {0}", mapping.Key));
                    m_Log.Debug(string.Format("Key: {0}", mapping.Value.Key));
                    m_Log.Debug(string.Format("From Assembly: {0}", mapping.Value.FromAssembly));
                    m_Log.Debug(string.Format("From Type: {0}", mapping.Value.FromType));
                    m_Log.Debug(string.Format("To Assembly: {0}", mapping.Value.ToAssembly));
                    m_Log.Debug(string.Format("To Type: {0}", mapping.Value.ToType));
                    m_Log.Debug(string.Format("Key: {0}", mapping.Value.Key));

                    foreach (NameValuePair<string, object> param in mapping.Value.Parameters)
                    {
                        string key = param.Key;

                        //security
                        if (!key.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                        {
                            m_Log.Debug(string.Format("Parameter '{0}': {1}", key, param.Value.ToString()));
                        }
                    }
                }

                var mappingToUse = typemappings.OrderByDescending(a => a.Key.Length).FirstOrDefault(a => documentUri.StartsWith(a.Key.Trim(new char[] { '*' }), StringComparison.InvariantCultureIgnoreCase));

                // Resolves the named registration that belongs to the chosen mapping's key.
                Fetcher fetcher = containerLocator.GetInstance<RallaRen.LongitudePreviewServices.LongitudeFetcherInterface.Fetcher>(mappingToUse.Key);
                m_Log.Debug(string.Format("For the key {0}, we have found a fetcher of the type {1}", mappingToUse.Key, fetcher.GetType().FullName));

                return fetcher;
            }
            catch (Exception ex)
            {
                m_Log.Error("Fetcher obtaining error", ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        #endregion
    }

}
