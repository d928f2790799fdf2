/*
 * Holds the access token, refresh token, auth code and server address for the fetcher, filled from
 * a name/value list at construction or later through Initiallize. It can also load the existing
 * configuration and write new settings back to it. Every value starts as an empty string and
 * changes only through a matching key or a public setter. SaveNewTokensToXml encrypts the given
 * settings into the fetcher entry and saves the configuration file; NetDocsFectherUISettings
 * decrypts that same entry with the same encryptor.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{
    public class AuthenticationProvider : IAuthenticationProvider
    {
        public string AccessToken
        {
            get => _accessToken;
            set => _accessToken = value;
        }

        public string RefreshToken
        {
            get => _refreshToken;
            set => _refreshToken = value;
        }

        public string AuthCode
        {
            get => _authCode;
            set => _authCode = value;
        }

        public string ServerAddress
        {
            get => _serverAddress;
            set => _serverAddress = value;
        }

        private string _accessToken = string.Empty;
        private string _refreshToken = string.Empty;
        private string _authCode = string.Empty;
        private string _serverAddress = string.Empty;

        public AuthenticationProvider(List<NameValuePair<string, object>> parameters)
        {
            Initiallize(parameters);
        }

        /// <summary>
        /// Each key is matched case-insensitively and the first matching pair is used, so any
        /// duplicates after it are ignored; a key that is not present leaves its field as it was.
        /// Example: a list holding ("accesstoken", "abc") sets AccessToken to "abc" and leaves the
        /// other three values unchanged. A matching pair whose Value is null makes ToString throw.
        /// </summary>
        public void Initiallize(List<NameValuePair<string, object>> parameters)
        {
            if (parameters.Exists(p => p.Key.Equals("AccessToken", StringComparison.InvariantCultureIgnoreCase)))
                _accessToken = parameters.Where(p => p.Key.Equals("AccessToken", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("AuthCode", StringComparison.InvariantCultureIgnoreCase)))
                _authCode = parameters.Where(p => p.Key.Equals("AuthCode", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("RefreshToken", StringComparison.InvariantCultureIgnoreCase)))
                _refreshToken = parameters.Where(p => p.Key.Equals("RefreshToken", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("ServerAddress", StringComparison.InvariantCultureIgnoreCase)))
                _serverAddress = parameters.Where(p => p.Key.Equals("ServerAddress", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();
        }

        public configuration GetExistingConfiguration()
        {
            return Util.GetExistingConfiguration(true);
        }

        /// <summary>
        /// A null or empty newSettings is logged and rejected with an exception before anything
        /// changes. Otherwise fetcherConfig.settings is overwritten with the encrypted text and
        /// configuration is saved, so the new value reaches the file only if fetcherConfig is an
        /// entry within configuration.
        /// </summary>
        public void SaveNewTokensToXml(configuration configuration, configurationFetcher fetcherConfig, string newSettings)
        {
            if (string.IsNullOrEmpty(newSettings))
            {
                string msg = "[SaveNewTokensToXml] Cannot save new setting as its empty.";
                PreviewLogger.Instance.Error("[NetDocsFetcher] Error: ", msg);
                throw new Exception(msg);
            }

            fetcherConfig.settings = SingleServerEncryptor.Encrypt(newSettings);

            string appLocationPath = Util.GetPathFromInstallationOrFromHttpContext();
            // The target is the application location followed by
            // App_Data\FetcherConfiguration.xml, and the whole configuration object is written,
            // not just this fetcher's entry.
            ConfigureUtils<configuration>.Save($@"{appLocationPath}\App_Data\FetcherConfiguration.xml", configuration);
        }
    }
}
