/*
 * Keeps cache entries in one process-wide MemoryCache shared by every instance of the class, and
 * each entry expires a set number of minutes after it was last written.
 */
using System;
using System.Runtime.Caching;
using System.Configuration;
using StackExchange.Redis;

namespace SmartPreviewAppWeb.Caching
{
    public class InMemoryCache : ICachingStore
    {
        private const string CACHE_NAME = "SmartPreviewsAppWebCache";
        private static ObjectCache cache = new MemoryCache(CACHE_NAME);

        public bool ContainsKey(string key)
        {
            if(cache[key] != null)
                return true;

            return false;
        }

        public CacheObject<object> Get(string key)
        {
            return cache[key] as CacheObject<object>;
        }

        public void AddOrUpdate(string key, CacheObject<object> obj)
        {
            // Expiry in minutes is 360 unless SPCacheDuration is set. A value that fails to parse
            // leaves 0, because TryParse writes 0 on failure, so such entries expire at once.
            var duration = 360d;
            var durationConfig = ConfigurationManager.AppSettings["SPCacheDuration"];

            if (!string.IsNullOrEmpty(durationConfig))
            {
                double.TryParse(durationConfig, out duration);
            }

            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(duration)
            };

            cache.Set(key, obj, policy);
        }
    }
}
