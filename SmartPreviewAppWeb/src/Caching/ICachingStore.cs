namespace SmartPreviewAppWeb.Caching
{
    /// <summary>
    /// A cache behind CachingManager (InMemoryCache or RedisStore, picked in the unity section).
    /// </summary>
    public interface ICachingStore
    {
        bool ContainsKey(string key);

        CacheObject<object> Get(string key);

        void AddOrUpdate(string key, CacheObject<object> obj);
    }
}
