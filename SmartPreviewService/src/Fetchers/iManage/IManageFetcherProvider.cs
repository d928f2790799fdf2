/*
 * Performs the individual requests behind the fetcher: looking up the customer id, refreshing the
 * OAuth token pair, and loading a document's metadata and content. All of them go through
 * IManageRequestManager, with URLs built from the settings' server address. The customer id is
 * cached process-wide per server address, and each document id is cut down to a library name for
 * the URL path.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Caching;
using Newtonsoft.Json;
using SmartPreviewService.Fetchers.Authentication;
using SmartPreviewService.Fetchers.iManage.Models;
using SmartPreviewService.Logging;
using System.IO;
using System.Net;
using System.Web;
using SmartPreviewService.Fetchers.NetDocsFetcher.Models;
using Document = SmartPreviewService.Fetchers.iManage.Models.Document;

namespace SmartPreviewService.Fetchers.iManage
{
    public class IManageFetcherProvider
    {
        /// <summary>
        /// Static, so one lock guards the customer id lookup across all provider instances.
        /// </summary>
        private static readonly object cacheLock = new object();

        private readonly IManageRequestManager _requestManager;

        public IManageFetcherProvider()
        {
            _requestManager = new IManageRequestManager();
        }

        /// <summary>
        /// A cache hit returns without locking. On a miss, the cache is checked again inside the
        /// lock, so concurrent callers send only one lookup. A non-empty id is cached for 30 days
        /// under "customerIdKey" plus the server address; an empty result is returned but not
        /// cached, so the next call tries again.
        /// </summary>
        public string GetCustomerId(IManageFetcherSettings manageFetcherSettings)
        {
            var customerId = MemoryCache.Default.Get("customerIdKey" + manageFetcherSettings.ServerAddress) as string;
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                return customerId;
            }

            lock (cacheLock)
            {
                customerId = MemoryCache.Default.Get("customerIdKey" + manageFetcherSettings.ServerAddress) as string;

                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    return customerId;
                }

                customerId = GetCustomerIdResponse(manageFetcherSettings);

                if (string.IsNullOrWhiteSpace(customerId))
                {
                    return string.Empty;
                }

                var policy = new CacheItemPolicy
                {
                    AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddDays(30))
                };

                MemoryCache.Default.Set("customerIdKey" + manageFetcherSettings.ServerAddress, customerId, policy);

                return customerId;
            }
        }

        private string GetCustomerIdResponse(IManageFetcherSettings manageFetcherSettings)
        {
            var uri = $"{manageFetcherSettings.ServerAddress}/api";
            var customerIdResponse = _requestManager.GetResponseFromiManage(uri, manageFetcherSettings);
            var appInformation = JsonConvert.DeserializeObject<AppInformation>(customerIdResponse);

            // An unauthenticated status becomes a ProtocolError WebException whose message is the
            // status text, which IManageFetcher recognizes and answers with a token refresh.
            if (appInformation.AppInfoData.AuthStatus.Equals("not-authenticated") || appInformation.AppInfoData.AuthStatus.Equals("non-authenticated"))
            {
                throw new WebException(appInformation.AppInfoData.AuthStatus, WebExceptionStatus.ProtocolError);
            }

            return appInformation.AppInfoData.User.CustomerId;
        }

        public OAuthTokenPair GetRefreshedAccessTokenPair(IManageFetcherSettings manageFetcherSettings)
        {

            FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
            {
                {"grant_type", "refresh_token"},
                {"refresh_token", manageFetcherSettings.RefreshToken },
                {"client_id", manageFetcherSettings.ClientId },
                {"client_secret", manageFetcherSettings.ClientSecret }
            });

            var data = _requestManager.GetTokenPair(content, manageFetcherSettings.ServerAddress);

            if (data != null)
            {
                return new OAuthTokenPair()
                {
                    AccessToken = data["access_token"].ToString(),
                    RefreshToken = data["refresh_token"].ToString()
                };
            }

            throw new ApplicationException("[Authorize] Null result returned when refreshing access token");
        }

        public Document GetDocumentResponse(string customerId, string documentId, IManageFetcherSettings manageFetcherSettings)
        {
            var uri = $"{manageFetcherSettings.ServerAddress}/api/v2/customers/{customerId}/libraries/{GetLibraryName(documentId)}/documents/{documentId}";
            var customerIdResponse = _requestManager.GetResponseFromiManage(uri, manageFetcherSettings);
            // Qualified as Models.DocumentData because the imported NetDocsFetcher models
            // namespace also declares a DocumentData class.
            var documentData = JsonConvert.DeserializeObject<Models.DocumentData>(customerIdResponse);

            return documentData.Document;
        }
        public Stream GetDocumentBlobResponse(string customerId, string documentId, IManageFetcherSettings manageFetcherSettings)
        {
            // A new GUID is appended as the final path segment on every call, so no two download
            // URLs are alike.
            var uri = $"{manageFetcherSettings.ServerAddress}/api/v2/customers/{customerId}/libraries/{GetLibraryName(documentId)}/documents/{documentId}/download/{Guid.NewGuid()}";

            return _requestManager.GetResponseArrayFromiManage(uri, manageFetcherSettings);
        }

        /// <summary>
        /// Returns everything after the first /d/, or an empty string when there is none;
        /// x/d/LIB!123.1 gives LIB!123.1.
        /// </summary>
        public string GetItemId(string url)
        {
            var markerIndex = url.IndexOf("/d/");

            if (markerIndex < 0)
            {
                return string.Empty;
            }

            return url.Substring(markerIndex + 3);
        }

        /// <summary>
        /// Keeps the text after the last slash, then drops everything from the last ! onward, so
        /// LIB!123.1 gives LIB. Each cut happens only when its marker sits past position 0, so a
        /// leading / or ! is left in place.
        /// </summary>
        private string GetLibraryName(string url)
        {
            var slashIndex = url.LastIndexOf("/");

            if (slashIndex > 0)
            {
                url = url.Substring(slashIndex + 1);
            }

            var versionIndex = url.LastIndexOf("!");

            if (versionIndex > 0)
            {
                url = url.Substring(0, versionIndex);
            }

            return url;
        }
    }
}
