/*
 * Sends document bytes to one fixed Tika server URL with an HTTP PUT and returns the response body
 * as a string, blocking until both the request and the read complete. When an extension is given,
 * the Content-Type header is set from the MIME type mapped for it; otherwise the header is left
 * off.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using MimeTypes;

namespace RallaRen.Cews.Tika
{
	public class TikaServerTextExtractor
	{
		private string url;
		/// <summary>
		/// Each extractor has its own HttpClient, and since TikaCews keeps one shared extractor,
		/// this client is reused across requests.
		/// </summary>
		private HttpClient httpClient;

		public TikaServerTextExtractor(string url)
		{
			this.url = url;

			httpClient = new HttpClient();
		}

		public string ExtractText(byte[] buf, string extension)
		{
			string contentType = null;
			if (extension != null)
				contentType = MimeTypeMap.GetMimeType("." + extension.ToLower().TrimStart(new char[] { '.' }));

			if (contentType == null)
				TikaCewsContext.Logger.Info("Content type is not known, will be automatically detected by Tika Server.");
			else
				TikaCewsContext.Logger.Info("Content type (based on extension): {0}", contentType);

			using (new LoggingScope(string.Format("HTTP Request '{0}'", url)))
			{
				HttpRequestMessage updateRequestMessage = new HttpRequestMessage();
				updateRequestMessage.RequestUri = new Uri(url);
				updateRequestMessage.Method = HttpMethod.Put;
				updateRequestMessage.Content = new ByteArrayContent(buf);
				if (contentType != null)
					updateRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

				var task = httpClient.SendAsync(updateRequestMessage);
				task.Wait();
				// The body is read before the status check so that a failed response's text can be
				// logged together with its status code.
				var readTask = task.Result.Content.ReadAsStringAsync();
				readTask.Wait();

				if (!task.Result.IsSuccessStatusCode)
				{
					TikaCewsContext.Logger.Error(string.Format("HTTP request to Tika Server failed with status code '{0}'\r\n:{1}", task.Result.StatusCode, readTask.Result));
					// The caller gets only the status code; the server's error text goes to the
					// log.
					throw new ApplicationException(string.Format("HTTP Request to Tika Server failed with status code '{0}'", task.Result.StatusCode));
				}

				return readTask.Result;
			}
		}
	}
}
