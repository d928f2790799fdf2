/*
 * Builds the Egnyte fetcher's settings, either empty or from a fetcher configuration record. The
 * second constructor decrypts the record's settings string, parses it into a parameter list, and
 * copies five named values into private fields, which plain properties expose. No call order is
 * required beyond construction.
 */
using System;
using System.Collections.Generic;
using System.Web;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;

namespace SmartPreviewService.Fetchers.Egynte.Models
{
    /// <summary>
    /// Holds the configuration properties for the Egnyte Fetcher
    /// </summary>
    public class EgnyteConfiguration
    {
        /// <summary>
        /// The second constructor uses these names to look up values in the parsed settings, so
        /// changing one changes which setting fills the matching property.
        /// </summary>
        internal const string ACCESS_TOKEN_SETTING_NAME = "accesstoken";
        internal const string AUTH_CODE_SETTING_NAME = "authcode";
        internal const string CLIENTID_SETTING_NAME = "clientid";
        internal const string CLIENTSECRET_SETTING_NAME = "clientsecret";
        internal const string DOMAIN_SETTING_NAME = "domain";
        /// <summary>
        /// Ordinal ignore-case comparison makes keys such as "Domain" and "domain" refer to the
        /// same entry.
        /// </summary>
        public Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every field starts as string.Empty, so a property returns null only if a caller assigns
        /// null through its setter.
        /// </summary>
        private string _accessToken = string.Empty;
        private string _authCode = string.Empty;
        private string _domain = string.Empty;
        private string _clientId = string.Empty;
        private string _clientSecret = string.Empty;

        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        public string ClientId
        {
            get { return _clientId; }
            set { _clientId = value; }
        }

        public string ClientSecret
        {
            get { return _clientSecret; }
            set { _clientSecret = value; }
        }

        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        public string AuthCode
        {
            get { return _authCode; }
            set { _authCode = value; }
        }

        /// <summary>
        /// Leaves every value empty, for callers that set the properties directly.
        /// </summary>
        public EgnyteConfiguration()
        {
        }

        public EgnyteConfiguration(configurationFetcher fetcherConfig)
        {
            // A null configuration gives the same empty state as the parameterless constructor,
            // and no decryption is attempted.
            if (fetcherConfig == null)
            {
                return;
            }

            // The stored settings are encrypted, so they must be decrypted before they can be
            // parsed into parameters.
            var settings = SingleServerEncryptor.Decrypt(fetcherConfig.settings);

            var paramList = Util.GetParameters(settings);

            // A value replaces its empty default only when the lookup returns a non-empty string.
            // For example, if the settings hold a domain but no client secret, Domain gets that
            // value and ClientSecret stays "".
            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(paramList, ACCESS_TOKEN_SETTING_NAME)))
            {
                _accessToken = Util.GetSpecificParameter(paramList, ACCESS_TOKEN_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(paramList, CLIENTID_SETTING_NAME)))
            {
                _clientId = Util.GetSpecificParameter(paramList, CLIENTID_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(paramList, CLIENTSECRET_SETTING_NAME)))
            {
                _clientSecret = Util.GetSpecificParameter(paramList, CLIENTSECRET_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(paramList, AUTH_CODE_SETTING_NAME)))
            {
                _authCode = Util.GetSpecificParameter(paramList, AUTH_CODE_SETTING_NAME);
            }

            if (!string.IsNullOrEmpty(Util.GetSpecificParameter(paramList, DOMAIN_SETTING_NAME)))
            {
                _domain = Util.GetSpecificParameter(paramList, DOMAIN_SETTING_NAME);
            }
        }
    }
}
