using RallaRen.Encryption;
using SmartPreview.Common.Security;
using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Utilities;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

namespace SmartPreviewAppWeb.Managers
{
    /// <summary>
    /// Loads and saves the CloudConfiguration. A successfully loaded configuration is kept for the
    /// lifetime of this instance.
    /// </summary>
    internal class ConfigManager
    {
        private CloudConfiguration _config;
        private readonly SecurityContext _securityContext;
        Stopwatch stopWatch = new Stopwatch();

        public ConfigManager(SecurityContext securityContext)
        {
            _securityContext = securityContext;
        }

        /// <summary>
        /// loads the stored configuration, decrypting it when encryption is configured
        /// returns an empty configuration if none exists
        /// returns null if the stored configuration cannot be decrypted
        /// </summary>
        /// <returns></returns>
        public CloudConfiguration TryLoadConfiguration()
        {
            // Only a non-null result is memoized. Empty or failed loads leave _config null, so the
            // next call reads storage again.
            if (_config != null)
            {
                return _config;
            }

            _config = ConfigUtil.GetExistingConfiguration(true);

            // If no configuration is available yet, we want to return an empty
            // configuration instead of null. This is needed, e.g., by the
            // admin page to show inputs to enter a configuration in the first
            // place.
            if (_config == null)
            {
                // This empty object is not stored in _config.
                return new CloudConfiguration();
            }

            // Generic check, if the URL is not a valid URI, the previously stored
            // the values have to be encrypted. Every other approach will lead
            // to the case that the user cannot configure the app for the first
            // time on a truly bare installation.
            //
            // We also do not handle the case here that the URL is in a valid
            // format but not a legit URL. This will throw errors somewhere else.
            bool needsDecryption = !string.IsNullOrEmpty(_config.previewService)
                && !Uri.IsWellFormedUriString(_config.previewService, UriKind.Absolute);

            // With encryption configured, all five fields are decrypted whatever needsDecryption
            // says. A failure on any one field discards the whole configuration.
            if (Encryptor.IsConfigured)
            {
                try
                {
                    // A new object is built, so only these five fields are carried over from the
                    // stored configuration.
                    _config = new CloudConfiguration()
                    {
                        onPremIPs = SingleServerEncryptor.Decrypt(_config.onPremIPs),
                        previewService = SingleServerEncryptor.Decrypt(_config.previewService),
                        sourceName = SingleServerEncryptor.Decrypt(_config.sourceName),
                        sourceLevel = SingleServerEncryptor.Decrypt(_config.sourceLevel),
                        previewCertificate = SingleServerEncryptor.Decrypt(_config.previewCertificate)
                    };
                }
                catch (Exception decryptionException)
                {
                    // if decryption is not correctly functional all other configuration goes wrong as well, so falling back to empty
                    // configuration.
                    SmartPreviewLogger.Warn("Cannot decrypt existing configruation. Falling back to empty configuration.", decryptionException);
                    // TryLoadConfiguration returns null here. LoadConfiguration turns that into an
                    // empty configuration.
                    _config = null;
                }
            }
            else if (needsDecryption)
            {
                // The usual background is that encryption worked in previous
                // installations and the configuration file was used after the
                // migration to the environment where encryption cannot be set
                // up properly. Encrypted values cannot be decrypted then and
                // we have to abort the configuration and start from scratch.
                SmartPreviewLogger.Warn("Configuration file is encrypted, but encryption is not configured on the server. Falling back to empty configuration.");
                // Plain-text fields are only trusted when previewService is empty or already a
                // well-formed absolute URI.
                _config = null;
            }
            else
            {
                // The values are copied into a fresh instance, so the returned object is not the
                // one ConfigUtil produced.
                _config = new CloudConfiguration()
                {
                    onPremIPs = _config.onPremIPs,
                    previewService = _config.previewService,
                    sourceName = _config.sourceName,
                    sourceLevel = _config.sourceLevel,
                    previewCertificate = _config.previewCertificate
                };
            }

            return _config;
        }

        /// <summary>
        /// same as TryLoadConfiguration but returns an empty CloudConfiguration if doesn't exist
        /// </summary>
        /// <returns></returns>
        public CloudConfiguration LoadConfiguration()
        {
            // Never returns null.
            return TryLoadConfiguration() ?? new CloudConfiguration();
        }

        /// <summary>
        /// Encrypts the given configuration object and saves it.
        /// </summary>
        /// <param name="config">Configuration to be saved.</param>
        /// <returns>True if saved successfully</returns>
        public bool SavePreviewSettings(CloudConfiguration config)
        {
            // The caller's object is modified in place and holds encrypted values afterwards. If
            // an Encrypt call throws, some fields may already be encrypted. _config is not
            // updated, so this instance keeps returning the configuration it loaded earlier.
            try
            {
                // Values are encrypted whether or not Encryptor.IsConfigured. On load they are
                // decrypted only when it is configured.
                config.onPremIPs = SingleServerEncryptor.Encrypt(config.onPremIPs);
                config.previewService = SingleServerEncryptor.Encrypt(config.previewService);
                config.sourceName = SingleServerEncryptor.Encrypt(config.sourceName);
                config.sourceLevel = SingleServerEncryptor.Encrypt(config.sourceLevel);
                config.previewCertificate = SingleServerEncryptor.Encrypt(config.previewCertificate);
                return ConfigUtil.SaveConfiguration(config);
            }
            catch (Exception error)
            {
                SmartPreviewLogger.Error(string.Format("Cannot save configuration. Error details: "), error);
                return false;
            }
        }
    }
}
