using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers.Authentication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartPreviewService.Fetchers.iManage
{
	/// <summary>
	/// Util class with helper functions
	/// </summary>
	public static class IManageFetcherUtil
	{
		/// <summary>
		/// Gets the fetcher item response
		/// </summary>
		/// <param name="documentStream">The document content stream</param>
		/// <param name="documentUrl">The document url</param>
		/// <param name="documentExtension">The document extension</param>
		/// <returns>The fetcher item response</returns>
		public static FetcherItemResponseMessage GetFetcherItemResponse(Stream documentStream, string documentUrl, string documentExtension)
		{
			// The whole document is buffered in memory so the returned stream can be rewound and
			// read from the start.
			var returnValue = new MemoryStream();
			var buffer = new byte[8192];
			int bytes = documentStream.Read(buffer, 0, 8192);
			while (bytes > 0)
			{
				returnValue.Write(buffer, 0, bytes);
				bytes = documentStream.Read(buffer, 0, 8192);
			}
			// Rewind so the consumer reads from the first byte rather than the end.
			returnValue.Seek(0, SeekOrigin.Begin);

			// The file name is the last segment of the url plus the extension, e.g.
			// ".../docs/ABC123" with "pdf" gives "ABC123.pdf".
			return new FetcherItemResponseMessage(new FetcherItemMetaData(string.Format("{0}.{1}", Path.GetFileName(documentUrl), documentExtension)), returnValue);
		}

		/// <summary>
		/// Saving new access and refresh token after a reauthentication process
		/// </summary>
		/// <param name="tokenPair">New token pair</param>
		/// <param name="url">Url of the document</param>
		/// <param name="manageFetcherSettings">Fetcher config settings</param>
		public static void SaveNewTokensToXml(OAuthTokenPair tokenPair, string url, IManageFetcherSettings manageFetcherSettings)
		{
			// The in-memory settings are updated first so the caller keeps using the new tokens
			// even if saving the file fails.
			manageFetcherSettings.AccessToken = tokenPair.AccessToken;
			manageFetcherSettings.RefreshToken = tokenPair.RefreshToken;

			var configuration = Util.GetExistingConfiguration(true);
			configurationFetcher fetcherConfig = null;
			int maxLength = 0;

			foreach (var fetcher in configuration.Fetchers.Where(f => url.StartsWith(f.urlPrefix, StringComparison.OrdinalIgnoreCase)))
			{
				int length = fetcher.urlPrefix.Length;
				if (length > maxLength)
				{
					maxLength = length;
					fetcherConfig = fetcher;
				}
			}

			// No prefix matched, so there is nowhere to store the tokens.
			if (fetcherConfig == null)
			{
				throw new Exception("Cannot save new tokens. Fetcher config was not found");
			}

			// The whole settings string is rebuilt, so every field, not only the tokens, is
			// rewritten from the settings object.
			var settings = GetSettingsString(manageFetcherSettings);
			fetcherConfig.settings = SingleServerEncryptor.Encrypt(settings);

			var pathToFetcherConfiguration = $@"{Util.GetPathFromInstallationOrFromHttpContext()}\App_Data\FetcherConfiguration.xml";
			ConfigureUtils<configuration>.Save(pathToFetcherConfiguration, configuration);
		}

		/// <summary>
		/// This method returns the full string for the fetcher config XML setting
		/// </summary>
		/// <param name="manageFetcherSettings">The fetcher settings</param>
		/// <returns>The full string for the fetcher config XML setting</returns>
		private static string GetSettingsString(
			IManageFetcherSettings manageFetcherSettings)
		{
			// Keys must match the names the settings constructor reads; values are escaped so ':'
			// and ';' inside them do not break the "key:value;key:value" format.
			var parameters = new List<string>
			{
				$"ClientId:{Util.EscapeSpecialCharacters(manageFetcherSettings.ClientId)}",
				$"ClientSecret:{Util.EscapeSpecialCharacters(manageFetcherSettings.ClientSecret)}",
				$"AccessToken:{Util.EscapeSpecialCharacters(manageFetcherSettings.AccessToken)}",
				$"RefreshToken:{Util.EscapeSpecialCharacters(manageFetcherSettings.RefreshToken)}",
				$"ServerAddress:{Util.EscapeSpecialCharacters(manageFetcherSettings.ServerAddress)}"
			};

			return string.Join(";", parameters);
		}
	}
}
