/*
 * Fetches a document for preview from a doc-loader page on a configured site, sending name and
 * password credentials. The constructor reads the name, password, site and version from the
 * fetcher parameters. A domain-qualified name is split into domain and user, and the version
 * chooses which loader path is used. GetSearchItemData builds the loader URL from the site, the
 * path and the quoted, URL-encoded document URI, and sends a GET. The whole body is copied into
 * memory and named from the Content-Disposition header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Web;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers
{
    public class ConnectorFrameworkFetcher : Fetcher
    {
        /// <summary>
        /// Loader path appended to the site unless the version is "v2"; the next field holds the
        /// path used for "v2".
        /// </summary>
        string _cFwkDocLoaderService = string.Empty;
		string _cHubDocLoaderService = string.Empty;
        string _password = string.Empty;
        string _userName = string.Empty;
        string _domain = string.Empty;
        string _site = string.Empty;
        string _version = string.Empty;

        /// <summary>
        /// Parameter errors are only logged, so fields set before a failure keep their values and
        /// the rest stay empty.
        /// </summary>
        public ConnectorFrameworkFetcher(List<NameValuePair<string, object>> parameters)
        {
            try
            {
                _cFwkDocLoaderService = "/_layouts/15/ESC.Search.Services/DocLoader.aspx?SOURCE=";
				_cHubDocLoaderService = "/api/public/load-doc?source=";
                
                if (parameters.Exists(p => p.Key.Equals("name", StringComparison.InvariantCultureIgnoreCase)))
                {
                    string name = parameters.Where(p => p.Key.Equals("name")).First().Value.ToString();
                    // "CONTOSO\jane" gives domain "CONTOSO" and user "jane"; only the first two
                    // parts of the split are used.
                    if (name.Contains('\\'))
                    {
                        _domain = name.Split('\\')[0];
                        _userName = name.Split('\\')[1];
                    }
                    if (name.Contains('@'))
                    {
                        _userName = name;
                    }
                }

                if (parameters.Exists(p => p.Key.Equals("password", StringComparison.InvariantCultureIgnoreCase)))
                {
                    _password = parameters.Where(p => p.Key.Equals("password")).First().Value.ToString();
                }
                if (parameters.Exists(p => p.Key.Equals("site", StringComparison.InvariantCultureIgnoreCase)))
                {
                    _site = parameters.Where(p => p.Key.Equals("site")).First().Value.ToString().TrimEnd('/');
                }
                if (parameters.Exists(p => p.Key.Equals("version", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Only "v2", in any case, selects the second loader path; any other value, or
                    // none, uses the first.
                    _version = parameters.Where(p => p.Key.Equals("version")).First().Value.ToString();
                }				
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[ConnectorFrameworkFetcher] error: ", ex);
            }
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            try
            {
                // Without a site, user or password, no request is made and the caller gets null.
                if (string.IsNullOrEmpty(_site) || string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password))
                {
                    PreviewLogger.Instance.Error("[ConnectorFrameworkFetcher][GetSearchItemData] Connectors Fetcher configuration error. Make sure to fill in the necessary information in the Configure page.");
                    return null;
                }

                Uri requestUri = null;
                if (_version.Equals("v2", StringComparison.OrdinalIgnoreCase))
                    requestUri = new Uri(_site + _cHubDocLoaderService + "\"" + HttpUtility.UrlEncode(requestItem.DocumentUri) + "\"");
                else
                    requestUri = new Uri(_site + _cFwkDocLoaderService + "\"" + HttpUtility.UrlEncode(requestItem.DocumentUri) + "\"");
                PreviewLogger.Instance.Debug("[ConnectorFrameworkFetcher][GetSearchItemData] Request file from: ", requestUri.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);

                request.Method = "GET";
                // The domain is empty for the '@' form and for missing names.
                request.Credentials = new NetworkCredential(_userName, _password, _domain);
                // This request accepts a server certificate only when the chain and name checks
                // report no SSL policy errors.
                request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };

                // An error status from the server throws a WebException, which the matching
                // handler below catches.
                HttpWebResponse docLoaderResponse = (HttpWebResponse)request.GetResponse();

                FetcherItemResponseMessage response = GetFetcherItemResponseForFile(docLoaderResponse);

                PreviewLogger.Instance.Debug(string.Format("[ConnectorFrameworkFetcher][GetSearchItemData] File name returned by DocLoader is: {0}", response.MetaData.FileName));
                return response;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each handler logs a hint and the exception, then throws it on to the caller.
                PreviewLogger.Instance.Error($"[ConnectorFrameworkFetcher][GetSearchItemData] Please make sure the credentials provided for this fetcher are correct and the user has access to document via DocLoader");
                PreviewLogger.Instance.Error($"[ConnectorFrameworkFetcher][GetSearchItemData] UnauthorizedAccessException: ", ex);
                throw ex;
            }
            catch (WebException ex)
            {
                PreviewLogger.Instance.Error("[ConnectorFrameworkFetcher][GetSearchItemData] Please make sure the sharepoint site collection is accessible  and the authentication doesn't require a certificate", _site);
                PreviewLogger.Instance.Error($"[ConnectorFrameworkFetcher][GetSearchItemData] WebException: ", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error($"[ConnectorFrameworkFetcher][GetSearchItemData] error: ", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Buffers the loader's body in memory, rewound to position 0, and names it from the
        /// Content-Disposition header.
        /// </summary>
        private FetcherItemResponseMessage GetFetcherItemResponseForFile(HttpWebResponse docLoaderResponse)
        {
            Stream rs = docLoaderResponse.GetResponseStream();
            string headerValue = docLoaderResponse.Headers["Content-Disposition"];

            Stream docLoaderResponseCopy = new MemoryStream();
            byte[] buffer = new byte[8192];
            // Copies in 8192-byte chunks until Read returns 0 at the end of the stream.
            int bytesRead = rs.Read(buffer, 0, 8192);
            while (bytesRead > 0)
            {
                docLoaderResponseCopy.Write(buffer, 0, bytesRead);
                bytesRead = rs.Read(buffer, 0, 8192);
            }

            // Rewound so the consumer of the response reads from the first byte.
            docLoaderResponseCopy.Seek(0, SeekOrigin.Begin);

            // Takes everything after "filename=" and removes double quotes: 'attachment;
            // filename="report.pdf"' gives report.pdf. A missing header or a header with no match
            // throws, and the caller's catch logs that and rethrows it.
            string pattern = @"filename=(?<filename>.*)";

            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection matches = rx.Matches(headerValue);
            GroupCollection groups = matches[0].Groups;
            string fileName = groups["filename"].Value.Replace("\"", "");

            FetcherItemMetaData fetcherMetaData = new FetcherItemMetaData(fileName);

            return new FetcherItemResponseMessage(fetcherMetaData, docLoaderResponseCopy);
        }

        /// <summary>
        /// Reads the whole stream as text through a StreamReader.
        /// </summary>
        private string GetResponseString(Stream response)
        {
            var sr = new StreamReader(response);
            return sr.ReadToEnd().ToString();
        }
    }
}
