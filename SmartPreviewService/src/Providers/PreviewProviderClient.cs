/*
 * Forwards document, page, license, status and thumbnail requests to one
 * DocumentViewerServiceImpl, which the constructor builds over a Unity container loaded for the
 * configured storage type. The constructor also fills a private settings dictionary with the
 * preview service URL from configuration, and GetSetting reads it back. Only DownloadDocument
 * passes that URL on, along with version data that starts at VersionId 0; the other methods are
 * straight pass-throughs.
 */
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.LongitudePreviewServices.PreviewService;
using System.Collections.Generic;

namespace SmartPreviewService.Providers
{
    internal partial class PreviewProviderClient
    {
        public const string ServiceUrlKey = "PreviewServiceUrl";

        /// <summary>
        /// One service instance shared by every forwarding method, built over the loaded container.
        /// </summary>
        private DocumentViewerServiceImpl _documentServiceImpl;
        private Dictionary<string, string> _settings;
        private UnityContainerLoader _unityContainer;

        public PreviewProviderClient()
        {
            // Must exist before UpdateSettings runs, since UpdateSettings writes into this
            // dictionary.
            _settings = new Dictionary<string, string>();
            _previewVersion = new PreviewVersionData { VersionId = 0 };

            _unityContainer = new UnityContainerLoader();
            // The container name is "Repositories." plus the configured storage type, so storage
            // type X loads "Repositories.X"; it must be loaded before the service is built from
            // it.
            _unityContainer.LoadContainer("Repositories." + _unityContainer.ConfigurationSettings.GetStorageType());

            _documentServiceImpl = new DocumentViewerServiceImpl(_unityContainer);
            UpdateSettings(_settings);
        }

        /// <summary>
        /// Get service setting
        /// </summary>
        /// <param name="settingName">Setting name to query for</param>
        /// <returns>The setting value, or null if it is not defined.</returns>
        private string GetSetting(string settingName)
        {
            // A missing key yields null instead of the KeyNotFoundException the indexer would
            // throw.
            if (_settings.ContainsKey(settingName))
            {
                return _settings[settingName];
            }

            return null;
        }

        /// <summary>
        /// Loads and definies all the settings
        /// </summary>
        /// <param name="settings"></param>
        private void UpdateSettings(Dictionary<string, string> settings)
        {
            // update the service url
            if (settings.ContainsKey(SmartPreview.Common.Utils.Util.GetConfiguration(SmartPreview.Common.Utils.ConfigInfo.SearchPreviewServiceUrl)))
            {
                settings[ServiceUrlKey] = SmartPreview.Common.Utils.Util.GetConfiguration(SmartPreview.Common.Utils.ConfigInfo.SearchPreviewServiceUrl);
            }
            else
            {
                // The constructor calls this on an empty dictionary, so this Add branch is the one
                // taken; both branches store the configured URL under ServiceUrlKey.
                settings.Add(ServiceUrlKey, SmartPreview.Common.Utils.Util.GetConfiguration(SmartPreview.Common.Utils.ConfigInfo.SearchPreviewServiceUrl));
            }
        }


        public DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties)
        {
            // The only call here that passes the stored service URL and the version data.
            return _documentServiceImpl.DownloadDocument(documentUri, requestedProperties, _previewVersion, GetSetting(ServiceUrlKey), string.Empty);
        }

        public DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds)
        {
            return _documentServiceImpl.DownloadPage(documentUri, luceneDocumentId, pageNumber, existingResourceIds);
        }
        internal string GetLicense()
        {
            return _documentServiceImpl.GetLicense();
        }

        internal string GetStatuses(string[] infos)
        {
            return _documentServiceImpl.GetItemsPreviewExist(infos, string.Empty);
        }

        public byte[] GetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber)
        {
            return _documentServiceImpl.GetPageThumbnail(documentUri, luceneDocumentId, pageNumber);
        }

        public void SetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            _documentServiceImpl.SetPageThumbnail(documentUri, luceneDocumentId, pageNumber, thumbnail);
        }
    }
}
