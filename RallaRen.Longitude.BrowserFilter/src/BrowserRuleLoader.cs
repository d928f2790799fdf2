/*
 * Loads browser rules from an XML file in the configured directory and keeps them in the ASP.NET
 * application cache. A file dependency is attached, so an edit to the file evicts the entry and
 * the next call reads the file again. HttpContext.Current must be available, so calls belong
 * inside a web request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using RallaRen.Library.DAL.Configuration;

namespace RallaRen.Longitude.BrowserFilter
{
    public class BrowserRuleLoader
    {
        private const string DefaultFileName = @"UserAgentsList.xml";

        private const string CacheParameterName = "LongitudeBlockedBrowserRules";

        private readonly IConfigurationManager m_ConfigurationManager;

        public BrowserRuleLoader(IConfigurationManager configurationManager)
        {
            m_ConfigurationManager = configurationManager;
        }
        public List<BrowserRule> LoadRules()
        {
            return LoadRules(DefaultFileName);
        }
        public List<BrowserRule> LoadRules(string fileName)
        {
            
            var configFile = Path.Combine(m_ConfigurationManager.ConfigurationDirectory, fileName);

            List<BrowserRule> rules;

            // The entry is keyed only by CacheParameterName, not by file name, so one cached list
            // serves every fileName argument.
            if (HttpContext.Current.Cache[CacheParameterName] == null)
            {
                rules = m_ConfigurationManager.ReadXmlFile<BrowserRulesCollection>(configFile).Rules.ToList();

                // Ties the cache entry to the file's last write, so changes on disk invalidate it.
                var cd = new CacheDependency(configFile);

                HttpContext.Current.Cache.Insert(CacheParameterName, rules, cd);
            }

            rules = (List<BrowserRule>) HttpContext.Current.Cache[CacheParameterName];


            return rules;
        }
    }
}
