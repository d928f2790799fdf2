/*
 * Creates an empty configuration section for the given search service type: Ssa and Fast each map
 * to their own subclass, and any other value returns null, which callers must check.
 */
using RallaRen.Library.DAL.Interface;

namespace RallaRen.Longitude.Administration
{
    public static class SearchServiceFactory
    {
        public static SearchServiceConfigurationSection GetConfiguration(SearchServiceType type)
        {
            SearchServiceConfigurationSection cfgSection = null;
            switch (type)
            {
                case SearchServiceType.Ssa:
                    cfgSection = new SsaConfigurationSection();
                    break;

                case SearchServiceType.Fast:
                    cfgSection = new FastConfigurationSection();
                    break;
            }

            return cfgSection;
        }

    }
}
