/*
 * Resolves URIs to their alternate index URLs through an AlternateMappingManager built on the
 * configuration storage, and caches each mapping that differs from its input. The two Is... checks
 * read only that cache. They return true only after GetIndexUrl has been called for the same given
 * URL and found a different index URL.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.Common.AlternateMapping;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    public class AlternateUrlMappingsContainer : IAlternateUrlMappingsContainer
    {
        private readonly AlternateMappingManager m_MappingManager;
        /// <summary>
        /// Holds only URIs whose index URL differs from them. Keys compare case-sensitively, so
        /// URIs that differ only in case are looked up separately.
        /// </summary>
        private readonly Dictionary<string, string> m_LoadedUrls;
        private readonly ILog m_Logger;
        private readonly ISqlConnectionStringProvider m_SqlConnectionStringProvider;

        public AlternateUrlMappingsContainer(ISqlConnectionStringProvider sqlConnectionStringProvider)
        {
            m_Logger = LogManager.GetLogger(GetType());
            m_SqlConnectionStringProvider = sqlConnectionStringProvider;
            m_MappingManager =
                new AlternateMappingManager(
                    ConfigurationStorageFactory.GetInstance(m_SqlConnectionStringProvider.GetConnectionString()));
            m_LoadedUrls = new Dictionary<string, string>();
        }

        public string GetIndexUrl(string uri)
        {
            m_Logger.InfoFormat("Trying to get alternative url for {0}", uri);

            string indexUrl;
            if (m_LoadedUrls.TryGetValue(uri, out indexUrl))
            {
                m_Logger.Debug("Found locally");
                return indexUrl;
            }

            try
            {
                indexUrl = m_MappingManager.GetIndexUrl(uri);
                // An unchanged URI is not cached, so each later call for it queries the mapping
                // manager again.
                if (!indexUrl.Equals(uri))
                {
                    m_Logger.Debug("Found in the database");
                    m_LoadedUrls.Add(uri, indexUrl);
                }

                return indexUrl;
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so callers still receive the original
                // exception.
                m_Logger.Error(string.Format("Error while getting alternate url for {0}", uri), e);
                throw;
            }
        }

        public bool IsItIndexUrl(string givenUrl, string urlToCheck)
        {
            string indexUrl;
            return m_LoadedUrls.TryGetValue(givenUrl, out indexUrl) && urlToCheck.Equals(indexUrl);
        }

        public bool IsStringContainsIndexUrl(string givenUrl, string stringToCheck)
        {
            string indexUrl;
            return m_LoadedUrls.TryGetValue(givenUrl, out indexUrl) && stringToCheck.Contains(indexUrl);
        }
    }
}
