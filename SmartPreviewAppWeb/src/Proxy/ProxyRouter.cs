/*
 * Routes calls from the web app to a per-tenant WCF service. Each public method parses the
 * caller's security context JSON and hands CacheRunner a delegate. When invoked, that delegate
 * resolves the tenant endpoint, builds a typed connection with EndpointManager.Build and runs the
 * supplied service delegate. GetStatuses also starts a background permission-caching pass.
 * SendRequestAndAuthorize runs an authorization check on the thread pool alongside the request and
 * returns the response only once that check reports success. Failures surface as exceptions
 * carrying the UNAUTHORIZED_EXCEPTION or TIMEOUT_EXCEPTION JSON, which the string overload of
 * SendRequestAndAuthorize turns back into response text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Entities;
using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Caching;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Managers;
using SmartPreviewAppWeb.Utilities;

namespace SmartPreviewAppWeb.Proxy
{
    public class ProxyRouter
    {
        /// <summary>
        /// Shared by every call on the class. GetStatuses uses it for the security context and for
        /// each item, while the other methods parse the context with Newtonsoft.Json instead.
        /// </summary>
        public static JavaScriptSerializer jSerializer = new JavaScriptSerializer();

        // Maximum wait time we will wait for an answer on WCF calls 
        private const int MAX_TIMEOUT = 30000;
        /// <summary>
        /// JSON error bodies that serve both as exception messages and, in the string
        /// SendRequestAndAuthorize overload, as the text returned to the client.
        /// </summary>
        private const string UNAUTHORIZED_EXCEPTION = "{\"Error\" : \"This action cannot be completed.\" , \"Details\": \"Unauthorized exception\"}";
        private const string TIMEOUT_EXCEPTION = "{\"Error\" : \"This action cannot be completed.\" , \"Details\": \"Timeout exception\"}";

        /// <summary>
        /// Resolves preview state for several documents. Each itemsData entry is one JSON
        /// DocumentInformation, and only its Url is kept, so CacheRunner and the permission check
        /// both receive a list of URLs in input order. errorCallback is passed on to
        /// CacheRunner.ObtainPreviewState unchanged.
        /// </summary>
        public static string GetStatuses<TServiceInterface>(IService instance,
            string[] itemsData, string securityContextJson,
            Func<TServiceInterface, string> method, Func<ProtocolException, string> errorCallback)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            SecurityContext securityContext = null;
            string[] docInfos = null;
            try
            {
                securityContext = jSerializer.Deserialize<SecurityContext>(securityContextJson);
                docInfos = (from p in itemsData select jSerializer.Deserialize<DocumentInformation>(p).Url).ToArray();
            }
            catch (JsonSerializationException jsonSerializationException)
            {
                if (securityContext != null)
                    SmartPreviewLogger.Error("[ProxyRouter][GetStatuses] Deserialization error:", jsonSerializationException);
                else
                    SmartPreviewLogger.Error("[ProxyRouter][GetStatuses] Deserialization error: ", jsonSerializationException);
                // Parse failures are re-raised as ArgumentException, whose message starts with the
                // unauthorized JSON and then appends the inner exception text.
                throw new ArgumentException(string.Format("{0} due to invalid security json format - Inner Exception {1}",
                    UNAUTHORIZED_EXCEPTION, jsonSerializationException));
            }
            SmartPreviewLogger.Info("[GetPreviewStatus] Paths: " + string.Join(";", docInfos));
            // Permission caching starts on its own thread and is not awaited, so the status lookup
            // below goes ahead without waiting for it and never sees its outcome.
            ThreadUtils.Run(() => AuthorizationManager.EnsureAndCachePermissionOverFiles(docInfos, securityContext));

            // The lambda runs only when CacheRunner invokes it. It resolves the tenant endpoint
            // from the security context and throws UnauthorizedAccessException when none is found.
            // Otherwise it builds a TServiceInterface connection and returns whatever method
            // returns.
            var preview = CacheRunner.ObtainPreviewState(docInfos, () =>
            {
                var tenantStopWatch = new Stopwatch();
                tenantStopWatch.Start();
                var tenantEndpoint = EndpointManager.GetForTenant(securityContext);
                if (tenantEndpoint == null)
                {
                    SmartPreviewLogger.Error("Cannot build tenantEndpoit for securityContext:", Utility.EscapeString(securityContextJson));
                    throw new UnauthorizedAccessException(UNAUTHORIZED_EXCEPTION);
                }
                tenantStopWatch.Stop();
                // Times only the endpoint lookup, not the service call.
                SmartPreviewLogger.Trace("[PerformanceTracking][GettingPreviewStatuses][GetForTenant] time elapsed: {0} ms", tenantStopWatch.ElapsedMilliseconds);
                var conn = EndpointManager.Build<TServiceInterface>(instance, tenantEndpoint);
                var obtainResult = method(conn);
                return obtainResult;
            }, errorCallback);
            stopWatch.Stop();
            // Measures the whole method, including deserialization and the cache or service work.
            SmartPreviewLogger.Info("[PerformanceTracking][GettingPreviewStatuses] time elapsed: {0} ms", stopWatch.ElapsedMilliseconds);
            
            SmartPreviewLogger.Info("[GetPreviewStatus] Finished call");

            return preview;
        }


        public static string SendRequest<TServiceInterface>(IService instance, string key,
            string securityContextJson, Func<TServiceInterface, string> method, Func<ProtocolException, string> errorCallback)
        {
            return SendRequest<TServiceInterface, string>(instance, key, securityContextJson, method, errorCallback);
        }

        /// <summary>
        /// Single-request variant. key identifies the call to CacheRunner.Run and, through its
        /// prefix, names the caller in log lines.
        /// </summary>
        public static TServiceResponse SendRequest<TServiceInterface, TServiceResponse>(IService instance, string key,
            string securityContextJson, Func<TServiceInterface, TServiceResponse> method, Func<ProtocolException, TServiceResponse> errorCallback)
            where TServiceResponse : class
        {
            // The caller name is the text before the first '#': "GetPage#42" gives "GetPage", and
            // a key without '#' is used whole.
            var caller = key.Split('#').FirstOrDefault();
            SecurityContext securityContext = null;
            try
            {
                securityContext =
                    Newtonsoft.Json.JsonConvert.DeserializeObject<SecurityContext>(securityContextJson);
            }
            catch (JsonSerializationException jsonSerializationException)
            {
                SmartPreviewLogger.Error("[ProxyRouter][SendRequest] Deserialization error: ", jsonSerializationException);
                throw new ArgumentException(string.Format("{0} due to invalid security json format - Inner Exception {1}",
                    UNAUTHORIZED_EXCEPTION, jsonSerializationException));
            }
            

            var preview = CacheRunner.Run(key, () =>
            {
                var timeStopWatch = new Stopwatch();
                timeStopWatch.Start();
                var tenantEndpoint = EndpointManager.GetForTenant(securityContext);
                if (tenantEndpoint == null)
                {
                    SmartPreviewLogger.Error("Cannot build tenantEndpoit for securityContext:", Utility.EscapeString(securityContextJson));
                    throw new UnauthorizedAccessException(UNAUTHORIZED_EXCEPTION);
                }
                // The logged time covers only the endpoint lookup, since the stopwatch is started
                // just above and read here.
                SmartPreviewLogger.Trace("[PerformanceTracking][{1}][GetForTenant] time elapsed: {0} ms", timeStopWatch.ElapsedMilliseconds ,caller);
                var conn = EndpointManager.Build<TServiceInterface>(instance, tenantEndpoint);
                var obtainResult = method(conn);
                return obtainResult;
            }, errorCallback);
  

            SmartPreviewLogger.Info("[" + caller + "] Finished call");


            return preview;
        }

        /// <summary>
        /// Follows the same flow as SendRequest but goes through CacheRunner.RunForGetLicense and
        /// returns the boolean it yields. No error callback is passed.
        /// </summary>
        public static bool IsLicenseValid<TServiceInterface>(IService instance, string key,
            string securityContextJson, Func<TServiceInterface, string> method)
        {
            var caller = key.Split('#').FirstOrDefault();
            SecurityContext securityContext = null;
            try
            {
                securityContext =
                    Newtonsoft.Json.JsonConvert.DeserializeObject<SecurityContext>(securityContextJson);
            }
            catch (JsonSerializationException jsonSerializationException)
            {
                SmartPreviewLogger.Error("[ProxyRouter][SendRequest] Deserialization error: ", jsonSerializationException);
                throw new ArgumentException(string.Format("{0} due to invalid security json format - Inner Exception {1}",
                    UNAUTHORIZED_EXCEPTION, jsonSerializationException));
            }

            var result = CacheRunner.RunForGetLicense(key, () =>
            {
                var timeStopWatch = new Stopwatch();
                timeStopWatch.Start();
                var tenantEndpoint = EndpointManager.GetForTenant(securityContext);
                if (tenantEndpoint == null)
                {
                    SmartPreviewLogger.Error("Cannot build tenantEndpoit for securityContext:", Utility.EscapeString(securityContextJson));
                    throw new UnauthorizedAccessException(UNAUTHORIZED_EXCEPTION);
                }
                SmartPreviewLogger.Trace("[PerformanceTracking][{1}][GetForTenant] time elapsed: {0} ms", timeStopWatch.ElapsedMilliseconds, caller);
                var conn = EndpointManager.Build<TServiceInterface>(instance, tenantEndpoint);
                var obtainResult = method(conn);
                return obtainResult;
            });


            SmartPreviewLogger.Info("[" + caller + "] Finished call");


            return result;
        }


        /// <summary>
        /// Maps the two failure exceptions of the generic overload to their JSON bodies, so callers
        /// receive text instead of an exception. An UnauthorizedAccessException from a missing
        /// tenant endpoint is mapped the same way; any other exception propagates.
        /// </summary>
        public static string SendRequestAndAuthorize<TServiceInterface>(IService instance, string key, 
            string code, Func<TServiceInterface, string> method, Func<ProtocolException, string> errorCallback, RequestThreadParameters param)
        {
            try
            {
                return SendRequestAndAuthorize<TServiceInterface, string>(instance, key, code, method, errorCallback, param);
            }
            catch (UnauthorizedAccessException)
            {
                return UNAUTHORIZED_EXCEPTION;
            }
            catch (TimeoutException)
            {
                return TIMEOUT_EXCEPTION;
            }
        }

        public static TServiceResponse SendRequestAndAuthorize<TServiceInterface, TServiceResponse>(IService instance, string key,
            string code, Func<TServiceInterface, TServiceResponse> method, Func<ProtocolException, TServiceResponse> errorCallback, RequestThreadParameters param) 
            where TServiceResponse : class
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            // IsAuthorizedCall runs on a thread-pool thread with param as its state, at the same
            // time as the request below.
            ThreadUtils.Run(AuthorizationManager.IsAuthorizedCall, param);

            // The request completes here, on the calling thread, before the authorization result
            // is read.
            var requestTask = SendRequest<TServiceInterface, TServiceResponse>(instance, key, code, method, errorCallback);
            // The MAX_TIMEOUT wait starts only after the request has returned. If param.Reset is
            // signaled in time, param.Result decides between returning the response and throwing
            // UnauthorizedAccessException; otherwise TimeoutException is thrown.
            if (param.Reset.WaitOne(MAX_TIMEOUT))
            {
                if (param.Result)
                {
                    stopWatch.Stop();
                    SmartPreviewLogger.Info("[SendRequestAndAuthorize] took " + stopWatch.ElapsedMilliseconds + "ms");
                    return requestTask;
                }
                throw new UnauthorizedAccessException(UNAUTHORIZED_EXCEPTION);
            }
            throw new TimeoutException(TIMEOUT_EXCEPTION);
        }
    }
}
