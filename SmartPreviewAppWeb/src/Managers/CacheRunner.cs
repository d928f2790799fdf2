/*
 * Wraps remote calls in read-through caching backed by CachingManager. Run returns a cached value
 * or calls the supplied delegate and caches its result, while RunForGetLicense only reports
 * whether a license value is available and caches it when it passes the validity check.
 * ValidateAccess, ObtainPreviewState, CacheDocsStatus and UpdatePreviewState share PreviewState
 * entries keyed by item path, which hold both a status and the user ids already granted access.
 * Keys ending in "@@__@@" bypass the cache, and a ProtocolException from a delegate becomes false
 * or the error callback's result.
 */
using SmartPreviewAppWeb.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Web.Script.Serialization;
using System.Web.UI;
using SmartPreviewAppWeb.Utilities;
using SmartPreviewAppWeb.Caching;

namespace SmartPreviewAppWeb.Managers
{
    public class CacheRunner
    {
        private const string USERIDENTIFIER = "UserId";
        public static JavaScriptSerializer jSerializer = new JavaScriptSerializer();
        //nocached
        private const string noCache = "@@__@@";

        /// <summary>
        /// Returns true when the key is already cached or when a freshly fetched license passed the
        /// check and was stored. It returns false for a bypass key without calling the delegate,
        /// for an invalid license, or on ProtocolException; other exceptions propagate.
        /// </summary>
        public static bool RunForGetLicense(string key, Func<string> methodToCache)
        {
            Stopwatch watch = new Stopwatch();
            if (key.EndsWith(noCache))
            {
                return false;
            }
            SmartPreviewLogger.Debug("[CacheRunner]Looking for Key {0} in cache...", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
            if (CachingManager.Instance.Get<string>(key) == null)
            {            
                watch.Start();
                SmartPreviewLogger.Trace("[CacheRunner]Key {0} wasn't found in cache", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                try
                {
                    string returnedValue = methodToCache();
                    if (!RallaRen.SmartPreviewsHybrid.Cloud.Managers.LicenseUtils.IsLicenseInvlaid(returnedValue))
                    {
                        CachingManager.Instance.Set(key, returnedValue);
                        SmartPreviewLogger.Debug("[CacheRunner]Adding to cache: key {0}", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                    }
                    else
                    {
                        SmartPreviewLogger.Debug(String.Format("[CacheRunner]License is invalid"));
                        return false;
                    }
                }
                catch (ProtocolException)
                {
                    return false;
                }
                watch.Stop();                
                // Elapsed time is logged only on the fetch path, and the full key is logged with
                // it.
                SmartPreviewLogger.Warn("[CacheRunner][NetworkCall - {1}] Time elapsed: {0} ms", watch.ElapsedMilliseconds, key);
                return true;
            }
            else {
                return true;
            }            
        }

        /// <summary>
        /// Unlike RunForGetLicense, a bypass key still calls the delegate; it just neither reads
        /// nor writes the cache.
        /// </summary>
        public static TCachedObjectType Run<TCachedObjectType>(string key, Func<TCachedObjectType> methodToCache, Func<ProtocolException, TCachedObjectType> errorCallback)
            where TCachedObjectType : class
        {
            Stopwatch watch = new Stopwatch();
            if(key.EndsWith(noCache))
            {
                return methodToCache();
            }
            SmartPreviewLogger.Debug("[CacheRunner]Looking for Key {0} in cache...", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
            if (CachingManager.Instance.Get<TCachedObjectType>(key) == null)
            {
                watch.Start();
                SmartPreviewLogger.Trace("[CacheRunner]Key {0} wasn't found in cache", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                TCachedObjectType returnedValue = null;
                try
                {
                    returnedValue = methodToCache();
                    CachingManager.Instance.Set(key, returnedValue);
                    SmartPreviewLogger.Debug("[CacheRunner]Adding to cache: key {0}", SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                }
                catch (ProtocolException ex)
                {
                    // The callback's result is not cached, so the next call with this key tries
                    // the remote call again.
                    returnedValue = errorCallback(ex);
                }
                watch.Stop();
                // Logs the second '#'-separated part of the key, so keys reaching here must
                // contain '#'. For example, "t1#GetItems" logs "GetItems", while a key without '#'
                // throws IndexOutOfRangeException.
                SmartPreviewLogger.Warn("[CacheRunner][NetworkCall - {1}] Time elapsed: {0} ms", watch.ElapsedMilliseconds, key.Split('#')[1]);
                return returnedValue;
            }
            return CachingManager.Instance.Get<TCachedObjectType>(key);
        }

        /// <summary>
        /// A user already listed in the cached PreviewState is granted without consulting
        /// hasAccess. Otherwise hasAccess decides, and a granted user is added to the state so
        /// later checks are answered from the cache; a denial is not cached.
        /// </summary>
        public static bool ValidateAccess(string key, string userEmail, bool hasAccess)
        {
            Stopwatch watch = new Stopwatch();
            if (CachingManager.Instance.Get<PreviewState>(key) != null
                && CachingManager.Instance.Get<PreviewState>(key).UsersIds != null
                && CachingManager.Instance.Get<PreviewState>(key).UsersIds.Contains(userEmail))
            {
                SmartPreviewLogger.Debug("[CacheRunner][ValidateAccess][Retrieve from cache] User {0} has access to preview with key {1}", userEmail, SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                return true;
            }
            watch.Start();
            if (!hasAccess)
            {
                SmartPreviewLogger.Warn("[CacheRunner][ValidateAccess] User {0} has access denied for preview with key {1}", userEmail, SmartPreviewAppWeb.Caching.Utility.EscapeString(key));
                return false;                
            }
            UpdatePreviewState(key, userEmail);
            watch.Stop();
            SmartPreviewLogger.Trace("[CacheRunner][ValidateAccess] Time elapsed: {0} ms", watch.ElapsedMilliseconds);
            return true;
        }

        /// <summary>
        /// The remote call is skipped only when every path has a cached state. For example, with
        /// three paths and two cached, 2 != 3, so methodToCache runs and its full response is
        /// cached and returned. With no paths, 0 == 0 and the result is "[]".
        /// </summary>
        public static string ObtainPreviewState(string [] paths, Func<string> methodToCache, Func<ProtocolException, string> errorCallback)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            List<PreviewStatus> previewStatuses = new List<PreviewStatus>();
            string statusResponse = string.Empty;
            foreach (var path in paths)
            {
                string itemUrl = path;
                if (CachingManager.Instance.Get<PreviewState>(path) != null)
                    previewStatuses.Add(new PreviewStatus
                    {
                        ItemUrl = itemUrl,
                        Status = CachingManager.Instance.Get<PreviewState>(path).Status
                    });
            }

            if (previewStatuses.Count != paths.Length)
            {
               SmartPreviewLogger.Trace("Found in cache paths + status: '{0}'.", string.Join(";", previewStatuses.Select(s => s.ItemUrl)));
               try
               {
                    statusResponse = methodToCache();
                    CacheDocsStatus(statusResponse, paths.FirstOrDefault());
               }
               catch (ProtocolException ex)
               {
                    statusResponse = errorCallback(ex);
               }
               SmartPreviewLogger.Warn("[CacheRunner][ObtainPreviewState][NetworkCall] Time elapsed: {0} ms", watch.ElapsedMilliseconds);               
               watch.Stop();
               SmartPreviewLogger.Trace("[CacheRunner][ObtainPreviewState] Time elapsed: {0} ms", watch.ElapsedMilliseconds);
           }

           // Reached with an empty response either when everything was cached or when the remote
           // or error path gave nothing back; in the second case the partial cached list is
           // serialized instead.
           if(string.IsNullOrEmpty(statusResponse))
               statusResponse = jSerializer.Serialize(previewStatuses);

           return statusResponse;
        }

        public static void CacheDocsStatus(string statuses, string tenantSignature)
        {
            SmartPreviewLogger.Trace("[CacheDocsStatus] Method called for status response '{0}'.", statuses);

            // Expects a JSON array of PreviewStatus objects, the same shape ObtainPreviewState
            // serializes.
            var previewStatuses = (List<PreviewStatus>)jSerializer.Deserialize(statuses, typeof(List<PreviewStatus>));
            SmartPreviewLogger.Trace("[CacheDocsStatus] Deserialized {0} preview statuses.", previewStatuses.Count);

            foreach (var previewStatus in previewStatuses)
            {
                // Reuses any existing state so granted user ids survive a status refresh, then
                // stores whatever UpdateStatus returns.
                var previewState = CachingManager.Instance.Get<PreviewState>(previewStatus.ItemUrl) ?? new PreviewState();
                CachingManager.Instance.Set(previewStatus.ItemUrl, previewState.UpdateStatus(previewStatus.Status));
            }

            SmartPreviewLogger.Trace("[CacheDocsStatus] Method finished.");
        }

        /// <summary>
        /// Creates a state holding just this user, or appends the user to an existing one; Add does
        /// not check for duplicates. Set runs after the change so the store receives the updated
        /// object.
        /// </summary>
        internal static void UpdatePreviewState(string key, string userId)
        {
            var existentState = CachingManager.Instance.Get<PreviewState>(key);
            if (existentState == null)
                CachingManager.Instance.Set(key, new PreviewState { UsersIds = new List<string>() { userId } });
            else
            {
                if(existentState.UsersIds == null)
                    existentState.UsersIds = new List<string>();
                existentState.UsersIds.Add(userId);
                CachingManager.Instance.Set(key, existentState);
            }
                
        }
    }
}
