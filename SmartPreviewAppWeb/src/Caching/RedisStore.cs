/*
 * Keeps cache entries in Redis for the caching layer. Each RedisStore call first reuses or reopens
 * a connection shared by the whole process, then hands the database to extension methods. Those
 * methods write values with BinaryFormatter and an expiry, and read them back through a binder
 * limited to a fixed list of types. Failures are logged and come back as null, default or false.
 */
using SmartPreviewAppWeb.Caching;
using SmartPreview.Common.Security;
using SmartPreviewAppWeb.Logging;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SmartPreviewAppWeb.Utilities;


namespace SmartPreviewAppWeb.Caching
{
    public class RedisStore : ICachingStore
    {        
        /// <summary>
        /// Static, so every RedisStore instance shares one multiplexer; it is replaced only when it
        /// is null or has lost its connection.
        /// </summary>
        private static ConnectionMultiplexer connection;
        private static IDatabase cache;

        /// <summary>
        /// Expiry in minutes used by Set. It is refreshed from SPCacheDuration on every
        /// EstablishSession, which each RedisStore method calls before touching Redis. For example,
        /// a setting of 30 gives each entry a 30-minute lifetime.
        /// </summary>
        public static double cacheDuration;

        public IDatabase EstablishSession()
        {
            // Double.Parse throws when SPCacheDuration is absent or not a number, and this happens
            // before the RedisCache setting is checked.
            cacheDuration = Double.Parse(ConfigurationManager.AppSettings["SPCacheDuration"]);
            if (ConfigurationManager.AppSettings["RedisCache"] != null)
            {
                // The connection string is kept encrypted in configuration and decrypted on every
                // call, even when the existing connection is reused.
                string connectionString = MultiServerEncryptor.Decrypt(ConfigurationManager.AppSettings["RedisCache"]);

                if (connection == null || connection.IsConnected == false)
                {
                    // The old multiplexer is disposed before it is replaced, so a dropped
                    // connection does not leave its resources open.
                    connection?.Dispose();
                    connection = ConnectionMultiplexer.Connect(connectionString);
                }
            
                return connection.GetDatabase();
            }
            else
            {
                SmartPreviewLogger.Info($"[RedisStore][EstablishSession] Cannot establish the connection with the Redis database cache.Connect info: {ConfigurationManager.AppSettings["RedisCache"]}");
                // Without a RedisCache setting there is no database to hand back, and callers
                // receive null.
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
            // Calls the non-generic Get explicitly. A missing key or a failed read gives null, and
            // the cast passes it through.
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
                // For a missing key, StringGet returns a null RedisValue, which converts to a null
                // byte array, so Deserialize returns default(T).
                return Deserialize<T>(cache.StringGet(key));
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error($"[RedisStore][GetKey] Key value :{key}", ex);
                return default(T);
            }
        }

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
                // Serialize returns null for a null value or a failed write, and that null is then
                // passed straight to StringSet.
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
        /// Turns the object graph into bytes. A null input or any formatter error gives null
        /// instead of an exception.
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

        static T Deserialize<T>(byte[] stream)
        {
            if (stream == null)
                return default(T);

            // The binder stops deserialization of any type outside CachedTypes before an object of
            // that type is created.
            BinaryFormatter binaryFormatter = new BinaryFormatter { Binder = new CachedTypesBinder() };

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

    /// <summary>
    /// Binds only the types that CachingManager stores: a CacheObject holding a string, bytes or a
    /// PreviewState (with its list of user ids). An entry naming any other type is not read.
    /// </summary>
    sealed class CachedTypesBinder : SerializationBinder
    {
        static readonly Type[] CachedTypes = { typeof(CacheObject<Object>), typeof(String), typeof(Byte[]), typeof(PreviewState), typeof(List<String>) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type type in CachedTypes)
            {
                // Matches the full type name and the simple assembly name only, so version and
                // key-token parts of assemblyName do not affect the match.
                if (type.FullName == typeName && type.Assembly.GetName().Name == new AssemblyName(assemblyName).Name)
                    return type;
            }
            // Deserialize catches this exception, logs it and returns default(T), so a read of an
            // unexpected type behaves like a cache miss.
            throw new SerializationException($"[RedisStore] The cache holds no entries of type {typeName}.");
        }
    }
}
