using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;
using System.Collections.Generic;

namespace SmartPreviewService.Fetchers.iManage
{
	/// <summary>
	/// The iManage fetcher settings
	/// </summary>
	public class IManageFetcherSettings
	{
		/// <summary>
		/// The access token field
		/// </summary>
		private string _accessToken = string.Empty;

		/// <summary>
		/// The refresh token field
		/// </summary>
		private string _refreshToken = string.Empty;

		/// <summary>
		/// The server address field
		/// </summary>
		private string _serverAddress = string.Empty;

		/// <summary>
		/// The client id field
		/// </summary>
		private string _clientId = string.Empty;

		/// <summary>
		/// The client secret field
		/// </summary>
		private string _clientSecret = string.Empty;

		/// <summary>
		/// Empty constructor
		/// </summary>
		public IManageFetcherSettings()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="IManageFetcherSettings"/> class
		/// </summary>
		/// <param name="fetcherConfig">The fetcher configuration</param>
		public IManageFetcherSettings(configurationFetcher fetcherConfig)
		{
			// The stored settings are encrypted, so they are decrypted before the key/value pairs
			// can be read.
			string data = SingleServerEncryptor.Decrypt(fetcherConfig.settings);

			List<NameValuePair<string, object>> parameters = Util.GetParameters(data);

			// A missing or empty key leaves the field at string.Empty, so the properties never
			// return null after this constructor.
			if (!string.IsNullOrEmpty(Util.GetSpecificParameter(parameters, "ClientId")))
			{
				_clientId = Util.GetSpecificParameter(parameters, "ClientId");
			}

			if (!string.IsNullOrEmpty(Util.GetSpecificParameter(parameters, "ClientSecret")))
			{
				_clientSecret = Util.GetSpecificParameter(parameters, "ClientSecret");
			}

			if (!string.IsNullOrEmpty(Util.GetSpecificParameter(parameters, "AccessToken")))
			{
				_accessToken = Util.GetSpecificParameter(parameters, "AccessToken");
			}

			if (!string.IsNullOrEmpty(Util.GetSpecificParameter(parameters, "RefreshToken")))
			{
				_refreshToken = Util.GetSpecificParameter(parameters, "RefreshToken");
			}

			// The server address is kept as given; callers append paths such as
			// "/auth/oauth2/token" to it, so a trailing slash would yield a double slash.
			if (!string.IsNullOrEmpty(Util.GetSpecificParameter(parameters, "ServerAddress")))
			{
				_serverAddress = Util.GetSpecificParameter(parameters, "ServerAddress");
			}
		}

		/// <summary>
		/// Gets or sets the client id
		/// </summary>
		public string ClientId
		{
			get { return _clientId; }
			set { _clientId = value; }
		}

		/// <summary>
		/// Gets or sets the client secret
		/// </summary>
		public string ClientSecret
		{
			get { return _clientSecret; }
			set { _clientSecret = value; }
		}

		/// <summary>
		/// Gets or sets the access token
		/// </summary>
		public string AccessToken
		{
			// Overwritten by SaveNewTokensToXml after a token renewal, before the settings are
			// written back.
			get { return _accessToken; }
			set { _accessToken = value; }
		}

		/// <summary>
		/// Gets or sets the refresh token
		/// </summary>
		public string RefreshToken
		{
			get { return _refreshToken; }
			set { _refreshToken = value; }
		}

		/// <summary>
		/// Gets or sets the server address
		/// </summary>
		public string ServerAddress
		{
			get { return _serverAddress; }
			set { _serverAddress = value; }
		}
	}
}
