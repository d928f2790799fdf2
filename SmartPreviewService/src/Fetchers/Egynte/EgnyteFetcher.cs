using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;
using SmartPreview.Common;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers.Egynte.Models;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers.Egynte
{
	/// <summary>
	/// Fetches Egnyte files for preview and supplies its own settings form and settings string.
	/// </summary>
	public class EgnyteFetcher : Fetcher, ICutomFetcherUI
	{
		/// <summary>
		/// Contains settings for the Egnyte API
		/// </summary>
		private EgnyteConfiguration _egnyteConfiguration;

		/// <summary>
		/// Initialises a new instance of the @see <cref="EgnyteFetcher"/> class
		/// </summary>
		/// <param name="parameters">The settings for the Egnyte API</param>
		public EgnyteFetcher(List<NameValuePair<string, object>> parameters)
		{
			// A settings failure is logged and not thrown, so the fetcher is built with whatever
			// settings were set before the failure.
			try
			{
				InitializeSettings(parameters);
			}
			catch (Exception ex)
			{
				PreviewLogger.Instance.Error("[NetDocsFetcher] error: ", ex);
			}
		}

		/// <summary>
		/// Initialize the settings from the fetcher
		/// </summary>
		/// <param name="parameters">All the settings from the fetcher</param>
		private void InitializeSettings(List<NameValuePair<string, object>> parameters)
		{
			_egnyteConfiguration = new EgnyteConfiguration();

			// The existence check ignores case but the lookup below matches case exactly, so a key
			// stored as "AccessToken" passes the check and then makes First() throw.
			if (parameters.Exists(p => p.Key.Equals("accesstoken", StringComparison.InvariantCultureIgnoreCase)))
				_egnyteConfiguration.AccessToken = parameters.Where<NameValuePair<string, object>>(p => p.Key.Equals("accesstoken")).First().Value.ToString();

			if (parameters.Exists(p => p.Key.Equals("authcode", StringComparison.InvariantCultureIgnoreCase)))
				_egnyteConfiguration.AuthCode = parameters.Where<NameValuePair<string, object>>(p => p.Key.Equals("authcode")).First().Value.ToString();

			if (parameters.Exists(p => p.Key.Equals("domain", StringComparison.InvariantCultureIgnoreCase)))
				_egnyteConfiguration.Domain = parameters.Where<NameValuePair<string, object>>(p => p.Key.Equals("domain")).First().Value.ToString();

			if (parameters.Exists(p => p.Key.Equals("clientid", StringComparison.InvariantCultureIgnoreCase)))
				_egnyteConfiguration.ClientId = parameters.Where<NameValuePair<string, object>>(p => p.Key.Equals("clientid")).First().Value.ToString();

			if (parameters.Exists(p => p.Key.Equals("clientsecret", StringComparison.InvariantCultureIgnoreCase)))
				_egnyteConfiguration.ClientSecret = parameters.Where<NameValuePair<string, object>>(p => p.Key.Equals("clientsecret")).First().Value.ToString();
		}

		/// <summary>
		/// Retrieves a requested Egnyte file
		/// </summary>
		/// <param name="requestItem">Object that contains all the information about the file</param>
		/// <returns>The fetcher item response</returns>
		public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
		{
			// A new client is built per request from the current configuration.
			EgnyteClient client = new EgnyteClient(_egnyteConfiguration);

			// DocumentUri is usually something like: https://{domain}/pubapi/v1/fs-content/ids/file/{docId}
			// Need to extract the unique document Id which is at the end
			var docId = requestItem.DocumentUri.Split('/').Last();

			try
			{
				if (string.IsNullOrEmpty(docId))
				{
					throw new Exception(
						$"[EgnyteFetcher] Cannot extract document Id. Invalid document Uri: {requestItem.DocumentUri}");
				}

				// Details are fetched before content so the file name is known before the content
				// is buffered.
				EgnyteFileDetails docInfo = client.GetDocumentInfo(docId);
				var docData = client.GetDocumentData(docId);

				return GetFetcherItemResponseForFile(docInfo, docData);
			}
			catch (Exception ex)
			{
				PreviewLogger.Instance.Error("[NetDocsFetcher][GetSearchItemData] error: ", ex);
				throw ex;
			}
		}

		private FetcherItemResponseMessage GetFetcherItemResponseForFile(EgnyteFileDetails docInfo,
			System.IO.Stream docData)
		{
			PreviewLogger.Instance.Debug($"[NetDocsFetcher][GetSearchItemData] FileName:{docInfo.Name}");
			// The network stream is fully copied into memory and rewound before being handed on.
			var returnValue = new System.IO.MemoryStream();
			var buffer = new byte[8192];
			int bytes = docData.Read(buffer, 0, 8192);

			while (bytes > 0)
			{
				returnValue.Write(buffer, 0, bytes);
				bytes = docData.Read(buffer, 0, 8192);
			}

			returnValue.Seek(0, System.IO.SeekOrigin.Begin);

			// The file name reported by Egnyte becomes the item name.
			var responseItem =
				new FetcherItemResponseMessage(new FetcherItemMetaData(docInfo.Name),
					returnValue);

			return responseItem;
		}

		public Control BuildCustomControl(configurationFetcher fetcherConfig)
		{
			// The form is filled from the decrypted stored configuration.
			EgnyteConfiguration configuration = new EgnyteConfiguration(fetcherConfig);
			return new EgnyteFetcherControl(configuration);
		}

		/// <summary>
		/// Builds the "key:value;key:value" settings string; keys must match those read in
		/// InitializeSettings.
		/// </summary>
		public string ExtractSettings(string prefix, NameValueCollection parameters,
			List<NameValuePair<string, object>> existingSettings = null)
		{
			var parameterString = new List<string>();

			// A form field that was not posted is null, and it is passed to
			// EscapeSpecialCharacters as it is. The form does not show the stored access token and
			// client secret, so an empty one keeps the stored value when existing settings are given.
			var accessToken = string.IsNullOrEmpty(parameters[EgnyteFetcherControl.ACCESS_TOKEN_TEXTBOX_ID]) && existingSettings != null ?
				Util.GetSpecificParameter(existingSettings, "accesstoken") : parameters[EgnyteFetcherControl.ACCESS_TOKEN_TEXTBOX_ID];
			var clientSecret = string.IsNullOrEmpty(parameters[EgnyteFetcherControl.CLIENTSECRET_TEXTBOX_ID]) && existingSettings != null ?
				Util.GetSpecificParameter(existingSettings, "clientsecret") : parameters[EgnyteFetcherControl.CLIENTSECRET_TEXTBOX_ID];
			parameterString.Add(string.Format("{0}:{1}", "accesstoken",
				Util.EscapeSpecialCharacters(accessToken)));
			parameterString.Add(string.Format("{0}:{1}", "authcode",
				Util.EscapeSpecialCharacters(parameters[EgnyteFetcherControl.AUTH_CODE_TEXTBOX_ID])));
			parameterString.Add(string.Format("{0}:{1}", "clientid",
				Util.EscapeSpecialCharacters(parameters[EgnyteFetcherControl.CLIENTID_TEXTBOX_ID])));
			parameterString.Add(string.Format("{0}:{1}", "clientsecret",
				Util.EscapeSpecialCharacters(clientSecret)));
			parameterString.Add(string.Format("{0}:{1}", "domain",
				Util.EscapeSpecialCharacters(parameters[EgnyteFetcherControl.DOMAIN_TEXTBOX_ID])));

			return string.Join(";", parameterString);
		}
	}
}
