/*
 * Previews documents from a remote knowledge hub by downloading each document's bytes with a
 * client built from settings held on the fetcher instance. The constructor fills those settings
 * from name/value parameters. GetSearchItemData fetches a document, and on an unauthorized
 * response refreshes the OAuth tokens once, writes them back to the encrypted fetcher
 * configuration file and fetches again. The custom UI methods build the settings control and turn
 * posted form values into the same semicolon-separated settings string that is saved after a token
 * refresh.
 */
using RallaRen;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers.Authentication;
using SmartPreviewService.Fetchers.SmartKnowledge.Models;
using SmartPreviewService.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Web.UI;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.Specialized;

namespace SmartPreviewService.Fetchers.SmartKnowledge
{
    public class SmartKnowledgeFetcher : Fetcher, ICutomFetcherUI
    {
        /// <summary>
        /// The shared settings object: the constructor fills it, token refresh overwrites its two
        /// token fields, and document fetches and settings extraction read it.
        /// </summary>
        private SmartKnowledgeFetcherUISettings _smartKnowledgeSettings;

        public SmartKnowledgeFetcher(List<NameValuePair<string, object>> parameters)
        {
            // Any failure while reading parameters is logged and swallowed, so the fetcher is
            // still constructed. Settings keys after the failing one are then left unset.
            try
            {
                InitializeSettings(parameters);
            }
            catch(Exception exc)
            {
                PreviewLogger.Instance.Error("[SmartKnowledgeFetcher] error: ", exc);
            }
            
        }

        private void InitializeSettings(List<NameValuePair<string, object>> parameters)
        {
            // The settings object is created before any parameter is read, so it exists even if
            // reading a parameter throws. Keys absent from the list keep their default values.
            _smartKnowledgeSettings = new SmartKnowledgeFetcherUISettings();

            if (parameters.Exists(p => p.Key.Equals("SmartHubAddress", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.SmartHubAddress = parameters.Where(p => p.Key.Equals("SmartHubAddress")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("TenantId", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.TenantId = parameters.Where(p => p.Key.Equals("TenantId")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("ClientId", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.ClientId = parameters.Where(p => p.Key.Equals("ClientId")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("ClientSecret", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.ClientSecret = parameters.Where(p => p.Key.Equals("ClientSecret")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("AccessToken", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.AccessToken = parameters.Where(p => p.Key.Equals("AccessToken")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("RefreshToken", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.RefreshToken = parameters.Where(p => p.Key.Equals("RefreshToken")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("MSLoginEndpoint", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.MSLoginEndpoint = parameters.Where(p => p.Key.Equals("MSLoginEndpoint")).First().Value.ToString();

            if (parameters.Exists(p => p.Key.Equals("Scope", StringComparison.InvariantCultureIgnoreCase)))
                _smartKnowledgeSettings.Scope = parameters.Where(p => p.Key.Equals("Scope")).First().Value.ToString();
        }

        private void SaveNewTokensToXml(OAuthTokenPair tokenPair, string url)
        {
            // The in-memory tokens are replaced first, so later requests on this instance use them
            // even if saving the file below throws.
            _smartKnowledgeSettings.AccessToken = tokenPair.AccessToken;
            _smartKnowledgeSettings.RefreshToken = tokenPair.RefreshToken;

            var config = Util.GetExistingConfiguration(true);
            // Picks the configured fetcher with the longest URL prefix matching the document URL,
            // ignoring case. For example, with prefixes "sk/" and "sk/docs/", the URL "sk/docs/42"
            // selects "sk/docs/".
            var existFetcher = config.Fetchers.Where(f => url.StartsWith(f.urlPrefix, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.urlPrefix.Length).FirstOrDefault();
            if(existFetcher == null)
            {
                throw new Exception("Cannot save new tokens. Fetcher config was not found");
            }

            var settingsString = GetSettingsString();
            // The whole settings string, not just the tokens, is re-encrypted and replaces the
            // stored settings of the matched fetcher entry.
            existFetcher.settings = SingleServerEncryptor.Encrypt(settingsString);

            string hybridEnginePath = Util.GetPathFromInstallationOrFromHttpContext();

            // Saves the entire loaded configuration, including other fetcher entries, back to
            // App_Data\FetcherConfiguration.xml under the resolved installation path.
            ConfigureUtils<configuration>.Save(String.Format(@"{0}\App_Data\FetcherConfiguration.xml",
                hybridEnginePath),config);
        }

        private string GetSettingsString()
        {
            // Each value is escaped, written as "Key:value" and joined with ";" in a fixed order
            // of eight keys. The result looks like
            // "SmartHubAddress:...;MSLoginEndpoint:...;...;Scope:...", the same layout
            // ExtractSettings returns.
            List<string> settingsData = new List<string>();

            settingsData.Add(String.Format("{0}:{1}", "SmartHubAddress", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.SmartHubAddress)));
            settingsData.Add(String.Format("{0}:{1}", "MSLoginEndpoint", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.MSLoginEndpoint)));
            settingsData.Add(String.Format("{0}:{1}", "TenantId", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.TenantId)));
            settingsData.Add(String.Format("{0}:{1}", "ClientId", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.ClientId)));
            settingsData.Add(String.Format("{0}:{1}", "ClientSecret", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.ClientSecret)));
            settingsData.Add(String.Format("{0}:{1}", "AccessToken", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.AccessToken)));
            settingsData.Add(String.Format("{0}:{1}", "RefreshToken", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.RefreshToken)));
            settingsData.Add(String.Format("{0}:{1}", "Scope", Util.EscapeSpecialCharacters(_smartKnowledgeSettings.Scope)));

            return string.Join(";", settingsData);
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            // A new client is built for every request from the tokens currently held in the
            // settings, so tokens refreshed by an earlier request are picked up.
            SmartKnowledgeClient client = new SmartKnowledgeClient(_smartKnowledgeSettings.AccessToken,
                                                                   _smartKnowledgeSettings.RefreshToken,
                                                                   _smartKnowledgeSettings.SmartHubAddress);

            // The document id is the text after the last "/", so "items/42" gives "42". A URI with
            // no "/" gives LastIndexOf -1 and therefore the whole URI.
            var docId = requestItem.DocumentUri.Substring(requestItem.DocumentUri.LastIndexOf("/") + 1);

            // Get Document Data and return it !!!
            try
            {
                var docData = client.GetDocumentCompleteData(docId);
                
                return GetFetcherItemResponseForFile(docData);
            }
            catch(UnauthorizedAccessException exc)
            {
                PreviewLogger.Instance.Warn("[SmartKnowledgeFetcher][GetSearchItemData] UnauthorizedAccessException: " + exc?.ToString() + ". Refreshing access token.");
                // An unauthorized failure leads to exactly one refresh-and-retry, and
                // RetryAfterRefreshToken does not retry again.
                return RetryAfterRefreshToken(requestItem.DocumentUri, docId, client);
            }
            catch (Exception exc)
            {
                WebException webExc = null;
                if (exc is WebException)
                    webExc = exc as WebException;

                HttpWebResponse webResponse;
                // Exceptions that are not WebExceptions carrying an HTTP response are rethrown
                // without being logged here.
                if (webExc == null || (webResponse = webExc.Response as HttpWebResponse) == null)
                {
                    throw exc;
                }

                // Status 419 is handled like an unauthorized failure and triggers the same single
                // refresh-and-retry. Any other HTTP status is logged and rethrown.
                if (webResponse.StatusCode == (HttpStatusCode)419)
                {
                    return RetryAfterRefreshToken(requestItem.DocumentUri, docId, client);
                }

                PreviewLogger.Instance.Error("[SmartKnowledgeFetcher][GetSearchItemData] error: ", exc);
                throw exc;
            }
        }

        /// <summary>
        /// Refreshes the tokens, saves them to the configuration file, then fetches the document
        /// again with the same client instance. The steps run in that order, so a failure in
        /// refreshing or saving means no second fetch happens.
        /// </summary>
        private FetcherItemResponseMessage RetryAfterRefreshToken(string docUri, string docId, SmartKnowledgeClient client)
        {
            try
            {
                // The refresh call receives the whole settings object, so it can use the stored
                // client credentials, login endpoint and scope as well as the refresh token.
                OAuthTokenPair tokenPair = client.RefreshToken(_smartKnowledgeSettings);

                SaveNewTokensToXml(tokenPair, docUri);

                var docData = client.GetDocumentCompleteData(docId);

                return GetFetcherItemResponseForFile(docData);
            }
            catch (Exception swExc)
            {
                // Any failure here is logged and rethrown to the caller, with no further refresh
                // attempt.
                PreviewLogger.Instance.Error("[SmartKnowledgeFetcher][GetSearchItemData] error: ", swExc);
                throw swExc;
            }
        }

        private FetcherItemResponseMessage GetFetcherItemResponseForFile(DocumentData docData)
        {
            FetcherItemMetaData itemMetaData = new FetcherItemMetaData(docData.Id);

            // The document bytes are wrapped in a new MemoryStream. A null Blob makes the
            // MemoryStream constructor throw ArgumentNullException.
            return new FetcherItemResponseMessage(itemMetaData, new MemoryStream(docData.Blob));
        }

        public Control BuildCustomControl(configurationFetcher fetcherConfig)
        {
            // Control settings come from the stored fetcher configuration passed in, not from this
            // instance's settings.
            SmartKnowledgeFetcherUISettings settings = new SmartKnowledgeFetcherUISettings(fetcherConfig);

            return new SmartKnowledgeFetcherControl(settings);
        }

        public string ExtractSettings(string prefix, NameValueCollection parameters, List<NameValuePair<string, object>> existingSettings = null)
        {
            var settingsData = new List<string>();

            // Each field takes the posted form value unless it is null or empty; otherwise it
            // keeps the value already held by this fetcher. Because of this, submitting an empty
            // box never clears a setting.
            var smartHubAddress = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.SMARTHUB_ADDRESS_ID_TEXTBOX]) ?
                _smartKnowledgeSettings.SmartHubAddress :
                parameters[SmartKnowledgeFetcherControl.SMARTHUB_ADDRESS_ID_TEXTBOX];

            string msLogin = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.MS_LOGINENDPOINT_TEXTBOX]) ?
                _smartKnowledgeSettings.MSLoginEndpoint :
                parameters[SmartKnowledgeFetcherControl.MS_LOGINENDPOINT_TEXTBOX];

            var tenantId = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.TENANT_ID_TEXTBOX]) ?
                _smartKnowledgeSettings.TenantId :
                parameters[SmartKnowledgeFetcherControl.TENANT_ID_TEXTBOX];

            var clientId = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.CLIENT_ID_TEXTBOX]) ?
                _smartKnowledgeSettings.ClientId :
                parameters[SmartKnowledgeFetcherControl.CLIENT_ID_TEXTBOX];

            var clientSecret = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.CLIENT_SECRET_TEXTBOX]) ?
                _smartKnowledgeSettings.ClientSecret :
                parameters[SmartKnowledgeFetcherControl.CLIENT_SECRET_TEXTBOX];

            // The tokens follow the same rule, so an empty token box keeps the current token,
            // which may have been updated by an earlier refresh.
            var accessToken = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.ACCESS_TOKEN_TEXTBOX_ID]) ?
                _smartKnowledgeSettings.AccessToken :
                parameters[SmartKnowledgeFetcherControl.ACCESS_TOKEN_TEXTBOX_ID];

            var refreshToken = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.REFRESH_TOKEN_TEXTBOX_ID]) ?
                _smartKnowledgeSettings.RefreshToken :
                parameters[SmartKnowledgeFetcherControl.REFRESH_TOKEN_TEXTBOX_ID];

            var scope = String.IsNullOrEmpty(parameters[SmartKnowledgeFetcherControl.SCOPE_ID_TEXTBOX]) ?
                _smartKnowledgeSettings.Scope :
                parameters[SmartKnowledgeFetcherControl.SCOPE_ID_TEXTBOX];

            // The key names and order match GetSettingsString, so a string built here can be read
            // back the same way as one written after a token refresh.
            settingsData.Add(String.Format("{0}:{1}", "SmartHubAddress", Util.EscapeSpecialCharacters(smartHubAddress)));
            settingsData.Add(String.Format("{0}:{1}", "MSLoginEndpoint", Util.EscapeSpecialCharacters(msLogin)));
            settingsData.Add(String.Format("{0}:{1}", "TenantId", Util.EscapeSpecialCharacters(tenantId)));
            settingsData.Add(String.Format("{0}:{1}", "ClientId", Util.EscapeSpecialCharacters(clientId)));
            settingsData.Add(String.Format("{0}:{1}", "ClientSecret", Util.EscapeSpecialCharacters(clientSecret)));
            settingsData.Add(String.Format("{0}:{1}", "AccessToken", Util.EscapeSpecialCharacters(accessToken)));
            settingsData.Add(String.Format("{0}:{1}", "RefreshToken", Util.EscapeSpecialCharacters(refreshToken)));
            settingsData.Add(String.Format("{0}:{1}", "Scope", Util.EscapeSpecialCharacters(scope)));

            return String.Join(";", settingsData);
        }
    }
}
