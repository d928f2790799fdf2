using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SmartPreviewService.Fetchers.Egynte.Models;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers.Egynte
{
	/// <summary>
	/// Communicates with Egnyte API
	/// </summary>
	public class EgnyteClient
	{
		/// <summary>
		/// Required to communicate with the Egnyte API
		/// </summary>
		private EgnyteConfiguration _config;

		public EgnyteClient(EgnyteConfiguration config)
		{
			_config = config;
		}

		/// <summary>
		/// Gets the response stream from Egnyte
		/// </summary>
		/// <param name="endPoint">specific endpoint to returns data</param>
		/// <param name="requestBody">body to be sent to the endpoint</param>
		/// <param name="requestMethod">GET, POST etc.</param>
		/// <param name="accept">content type</param>
		/// <returns>Stream containing the reply from Egnyte</returns>
		private Stream GetResponseStreamFromEgnyte(string endPoint, string requestBody, string requestMethod, string accept)
		{
			Stopwatch stopwatch = new Stopwatch();
			// Replaced by the response stream on success; on failure the method rethrows, so this
			// empty stream is not returned.
			Stream returnValue = new MemoryStream();

			stopwatch.Start();

			// The check runs after the stopwatch starts, so an empty endpoint throws before any
			// request is made.
			if (string.IsNullOrWhiteSpace(endPoint))
			{
				throw new Exception("The Egnyte search address is null or empty.");
			}

			PreviewLogger.Instance.Debug(string.Format("Request URL: {0}", endPoint));

			HttpWebRequest request = (HttpWebRequest)WebRequest.CreateHttp(endPoint);
			request.Method = requestMethod;
			request.Accept = accept;

			try
			{
				// Egnyte expects the access token as a bearer Authorization header.
				request.Headers.Add("Authorization", "Bearer " + _config.AccessToken);

				// A body is only written when one is given, so GET calls with string.Empty send
				// none.
				if (!string.IsNullOrWhiteSpace(requestBody))
				{
					PreviewLogger.Instance.Debug(string.Format("Request body: {0}", requestBody));

					request.ContentType = "application/json";
					// ASCII encoding turns any non-ASCII characters in the body into '?'.
					ASCIIEncoding encoder = new ASCIIEncoding();
					byte[] bytes = encoder.GetBytes(requestBody);
					// ContentLength must be set before the request stream is opened.
					request.ContentLength = bytes.Length;

					using (Stream requestStream = request.GetRequestStream())
					{
						requestStream.Write(bytes, 0, bytes.Length);
					}
				}

				var response = (HttpWebResponse)request.GetResponse();

				// The live network stream is returned; the caller must read it to the end and owns
				// closing the response.
				returnValue = response.GetResponseStream();

				stopwatch.Stop();
				PreviewLogger.Instance.Debug(string.Format("Getting the response from Egnyte took {0} ms", stopwatch.ElapsedMilliseconds));
			}
			catch (Exception ex)
			{
				PreviewLogger.Instance.Error(String.Format("Error while retrieving the JSON response from Egnyte. Exception: {0} ", ex));
				throw;
			}

			return returnValue;
		}

		/// <summary>
		/// Gets the raw data from an Egnyte file
		/// </summary>
		/// <param name="docId">A unique Egnyte file identified whependver a file is listed</param>
		/// <returns>Stream containing the document data</returns>
		internal Stream GetDocumentData(string docId)
		{
			string endPoint = $@"https://{_config.Domain}/pubapi/v1/fs-content/ids/file/{docId}";
			// A null accept value leaves the Accept header unset for the raw file download.
			return GetResponseStreamFromEgnyte(endPoint, string.Empty, "GET", null);
		}

		/// <summary>
		/// Gets a file's information from Egnyte
		/// </summary>
		/// <param name="docId">A unique Egnyte file identified whependver a file is listed</param>
		/// <returns>A populated @see EgnyteFileDetails object</returns>
		internal EgnyteFileDetails GetDocumentInfo(string docId)
		{
			string endPoint = $@"https://{_config.Domain}/pubapi/v1/fs/ids/file/{docId}";
			var stream = GetResponseStreamFromEgnyte(endPoint, string.Empty, "GET", "application/json");
			// The text is read in full before deserializing, so the info reply is not streamed
			// into the parser.
			var reader = new StreamReader(stream);
			var allText = reader.ReadToEnd();
			return JsonConvert.DeserializeObject<EgnyteFileDetails>(allText);
		}
	}
}
