/*
 * Gathers the token values and server address that a settings view shows for the fetcher. They
 * come from a stored fetcher entry or from an authentication provider, or stay empty. The stored
 * route decrypts the entry's settings, parses them into name/value pairs and copies the access
 * token, refresh token and auth code. The default client ID and secret are looked up from
 * ServerAddress each time they are read.
 */
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Service;
using SmartPreview.Common.Utils;
using System.Collections.Generic;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{
    public class NetDocsFectherUISettings
    {
        internal const string ACCESS_TOKEN_SETTING_NAME = "AccessToken";
        internal const string AUTH_CODE_SETTING_NAME = "AuthCode";
        internal const string REFRESH_TOKEN_SETTING_NAME = "RefreshToken";
        internal const string SERVERADDRESS_SETTING_NAME = "ServerAddress";
        /// <summary>
        /// The OAuth out-of-band redirect value, under which the authorization code is shown to the
        /// user instead of being sent to a redirect address.
        /// </summary>
        public const string REDIRECT_URI = "urn:ietf:wg:oauth:2.0:oob";

        private string _accessToken = string.Empty;
        private string _authCode = string.Empty;
        private string _refreshToken = string.Empty;
        private string _serverAddress = string.Empty;

        public NetDocsFectherUISettings(configurationFetcher fetcherConfig)
        {
            string decryptedSetting = SingleServerEncryptor.Decrypt(fetcherConfig.settings);
            List<NameValuePair<string, object>> nameValuePair = Util.GetParameters(decryptedSetting);

            // A missing or empty parameter leaves the field at string.Empty rather than null.
            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(nameValuePair, ACCESS_TOKEN_SETTING_NAME)))
            {
                _accessToken = Util.GetSpecificParameter(nameValuePair, ACCESS_TOKEN_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(nameValuePair, REFRESH_TOKEN_SETTING_NAME)))
            {
                _refreshToken = Util.GetSpecificParameter(nameValuePair, REFRESH_TOKEN_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(nameValuePair, AUTH_CODE_SETTING_NAME)))
            {
                _authCode = Util.GetSpecificParameter(nameValuePair, AUTH_CODE_SETTING_NAME);
            }

            // ServerAddress is derived from the entry's URL prefix, not read from the decrypted
            // settings.
            _serverAddress = NetdocsUtil.GetDefaultDataCenterBasedOnPrefix(fetcherConfig.urlPrefix);
        }

        public NetDocsFectherUISettings() { }

        /// <summary>
        /// Copies the four values as the provider holds them, so a null there stays null here.
        /// </summary>
        public NetDocsFectherUISettings(IAuthenticationProvider authenticationProvider)
        {
            _accessToken = authenticationProvider.AccessToken;
            _refreshToken = authenticationProvider.RefreshToken;
            _authCode = authenticationProvider.AuthCode;
            _serverAddress = authenticationProvider.ServerAddress;
        }

        /// <summary>
        /// Computed on every read from the current ServerAddress, so an empty address is passed on
        /// as it is.
        /// </summary>
        public string DefaultClientSecret { get { return NetdocsUtil.GetDefaultSecret(ServerAddress); } }
        public string DefaultClientId { get { return NetdocsUtil.GetDefaultClientId(ServerAddress); } }
        public string AccessToken { get { return _accessToken; } }
        public string AuthCode { get { return _authCode; } }
        public string RefreshToken { get { return _refreshToken; } }
        public string ServerAddress { get { return _serverAddress; } }
    }
}
