using SmartPreviewAppWeb.Caching;
using SmartPreview.Common.Security;
using SmartPreviewAppWeb.Logging;
using StackExchange.Redis;
using System;
using System.IO;
using System.Configuration;
using System.Runtime.Serialization.Formatters.Binary;


namespace SmartPreviewAppWeb.Caching
{
    /// <summary>
    /// ICachingStore over Redis. All instances share one connection through the static fields.
    /// </summary>
    public class RedisStore : ICachingStore
    {        
        private static ConnectionMultiplexer connection;
        private static IDatabase cache;

        public static double cacheDuration;

        public IDatabase EstablishSession()
        {
            // Re-read on every session call. A missing or non-numeric SPCacheDuration throws here,
            // before any cache access.
            cacheDuration = Double.Parse(ConfigurationManager.AppSettings["SPCacheDuration"]);
            if (ConfigurationManager.AppSettings["RedisCache"] != null)
            {
                // The connection string is stored encrypted in config and decrypted on every call.
                string connectionString = MultiServerEncryptor.Decrypt(ConfigurationManager.AppSettings["RedisCache"]);

                // The shared multiplexer is reused while connected; a dropped one is disposed and
                // replaced.
                if (connection == null || connection.IsConnected == false)
                {
                    connection?.Dispose();
                    connection = ConnectionMultiplexer.Connect(connectionString);
                }
            
                return connection.GetDatabase();
            }
            else
            {
                SmartPreviewLogger.Info($"[RedisStore][EstablishSession] Cannot establish the connection with the Redis database cache.Connect info: {ConfigurationManager.AppSettings["RedisCache"]}");
                // Without RedisCache configured, callers receive null instead of a database.
                return null;
            }
        }

        public bool ContainsKey(string key)
        {
            cache = EstablishSession();
            return cache.KeyExists(key);
        }

        public CacheObject<Object> Get(string key)
        {
            cache = EstablishSession();
            return (CacheObject<Object>)StackExchangeRedisExtensions.Get(cache, key);
        }

        public void AddOrUpdate(string key, CacheObject<Object> obj)
        {
            cache = EstablishSession();
            StackExchangeRedisExtensions.Set(cache, key, obj);
        }
    }

    public static class StackExchangeRedisExtensions
    {
        public static T Get<T>(this IDatabase cache, string key)
        {
            try
            {
                // A missing key yields a null byte array, which Deserialize maps to default(T).
                return Deserialize<T>(cache.StringGet(key));
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][GetKey] Key value :{key}", ex);
                return default(T);
            }
        }

        /// <summary>
        /// Any failure, including a timeout, is logged and returns null, so callers cannot tell a
        /// failure from a miss.
        /// </summary>
        public static Object Get(this IDatabase cache, string key)
        {
            try
            {
                return Deserialize<Object>(cache.StringGet(key));
            }
            catch (TimeoutException ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][ContainsKey] Key value :{key}", ex);
                return null;
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][ContainsKey] Key value :{key}", ex);
                return null;
            }
        }

        public static Boolean Set(this IDatabase cache, string key, object value)
        {
            try
            {
                // Entries expire after SPCacheDuration minutes, e.g. 30 gives a 30-minute TTL.
                return cache.StringSet(key, Serialize(value), TimeSpan.FromMinutes(RedisStore.cacheDuration));
            }
            catch (TimeoutException ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][ContainsKey] Key value :{key}", ex);
                return false;
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][ContainsKey] Key value :{key}", ex);
                return false;
            }
        }

        /// <summary>
        /// Null input and a serialization failure both return null.
        /// </summary>
        static byte[] Serialize(object o)
        {
            if (o == null)
            {
                return null;
            }

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    binaryFormatter.Serialize(memoryStream, o);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][Serialization error] Exception: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Null or undeserializable data returns default(T). A cast to the wrong T ends the same
        /// way, because it happens inside the try.
        /// </summary>
        static T Deserialize<T>(byte[] stream)
        {
            if (stream == null)
                return default(T);

            BinaryFormatter binaryFormatter = new BinaryFormatter();

            try
            {
                using (MemoryStream memoryStream = new MemoryStream(stream))
                {
                    return (T)binaryFormatter.Deserialize(memoryStream);
                }
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][Deserialization error] Exception: ", ex);
                return default(T);
            }
        }
    }
}
