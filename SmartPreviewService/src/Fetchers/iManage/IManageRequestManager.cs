using SmartPreviewService.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Web.Script.Serialization;
using System.Net;

namespace SmartPreviewService.Fetchers.iManage
{
	/// <summary>
	/// RequestManager for iManage API
	/// </summary>
	public class IManageRequestManager
	{
		/// <summary>
		/// Client that handle requests
		/// </summary>
		private static readonly HttpClient client;

		/// <summary>
		/// One HttpClient is shared by all instances and requests so connections are reused.
		/// </summary>
		static IManageRequestManager()
		{
			client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }, true);
		}

		/// <summary>
		/// Returns response for requests from iManage server
		/// </summary>
		/// <param name="endPoint">Endpoint which used for request</param>
		/// <param name="manageFetcherSettings">Fetcher config settings</param>
		/// <returns>Response in string format</returns>
		public string GetResponseFromiManage(string endPoint, IManageFetcherSettings manageFetcherSettings)
		{
			if (string.IsNullOrWhiteSpace(endPoint))
				throw new Exception("[IManageRequestManager] The endPoint is null or empty.");

			PreviewLogger.Instance.Info($"[GetResponseFromiManage] Endpoint: {endPoint}");

			string response;
			using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, endPoint))
			{
				requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				// The access token is sent in the X-Auth-Token header rather than as a bearer
				// Authorization header.
				requestMessage.Headers.Add("X-Auth-Token", manageFetcherSettings.AccessToken);

				// Blocks on the async call because callers are synchronous; ConfigureAwait(false)
				// avoids resuming on a captured request context.
				using (HttpResponseMessage responseMessage = client.SendAsync(requestMessage).ConfigureAwait(false).GetAwaiter().GetResult())
				{
					// The body is returned whatever the status code, so an error reply comes back
					// as text and callers must check its content.
					response = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				}
			}

			return response;
		}

		/// <summary>
		/// Get succeded response with tokens from iManage API
		/// </summary>
		/// <param name="content">Request body</param>
		/// <param name="serverUrl">Base server url</param>
		/// <returns>Dictionary with access and refresh token</returns>
		public Dictionary<string, object> GetTokenPair(HttpContent content, string serverUrl)
		{
			Dictionary<string, object> resultDict;
			var endPoint = $"{serverUrl}/auth/oauth2/token";

			PreviewLogger.Instance.Info($"[GetTokenPair] Endpoint: {endPoint}");

			using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, endPoint))
			{
				requestMessage.Content = content;

				using (HttpResponseMessage responseMessage = client.SendAsync(requestMessage).ConfigureAwait(false).GetAwaiter().GetResult())
				{
					string resultString = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

					// 200, 429 and 503 are all let through to parsing; any other status throws
					// with the reason phrase.
					if (responseMessage.StatusCode != HttpStatusCode.OK && responseMessage.StatusCode != (HttpStatusCode)429 && responseMessage.StatusCode != HttpStatusCode.ServiceUnavailable)
					{
						throw new HttpRequestException(responseMessage.ReasonPhrase);
					}

					// Limits are raised to their maximum so large or deeply nested token replies
					// are not rejected by the serializer defaults.
					JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = Int32.MaxValue };
					resultDict = (Dictionary<string, object>)serializer.DeserializeObject(resultString);
				}
			}

			return resultDict;
		}

		/// <summary>
		/// Returns response for requests from iManage server
		/// </summary>
		/// <param name="endPoint">Endpoint which used for request</param>
		/// <param name="manageFetcherSettings">Fetcher config settings</param>
		/// <returns>Response in stream format</returns>
		public Stream GetResponseArrayFromiManage(string endPoint, IManageFetcherSettings manageFetcherSettings)
		{
			// The response is copied into memory so it outlives the disposed response and can be
			// rewound.
			Stream result = new MemoryStream();

			if (endPoint == null || string.IsNullOrWhiteSpace(endPoint))
				throw new Exception("[RequestManager] The endPoint is null or empty.");

			PreviewLogger.Instance.Info($"[GetResponseArrayFromiManage] Endpoint: {endPoint}");

			using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, endPoint))
			{
				requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				requestMessage.Headers.Add("X-Auth-Token", manageFetcherSettings.AccessToken);

				using (var responseMessage = client.SendAsync(requestMessage).GetAwaiter().GetResult())
				{
					using (Stream contentStream = responseMessage.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
					{
						// No status check is made, so an error body is copied and returned like a
						// document.
						contentStream.CopyTo(result);
						result.Seek(0, SeekOrigin.Begin);
					}
				}
			}

			return result;
		}
	}
}
