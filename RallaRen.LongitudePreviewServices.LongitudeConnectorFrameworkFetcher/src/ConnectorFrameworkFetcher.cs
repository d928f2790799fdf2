/*
 * Fetches a search document's bytes and file name for preview, by one of two routes. The
 * constructor reads account, site and version settings from the parameter list. GetSearchItemData
 * sends an authenticated HTTP GET to a document-loader page when site, user name and password are
 * all set, and buffers the body in memory, taking the file name from the Content-Disposition
 * header. Otherwise it asks the document service client in the current SharePoint service context
 * and builds the file name from the item's metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text.RegularExpressions;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

using SPWorks.Search.ServiceApp.Client;
using SPWorks.Search.ServiceApp.Services;
using Microsoft.SharePoint;
using System.Web;

namespace RallaRen.LongitudePreviewServices.LongitudeConnectorFrameworkFetcher
{
    public class ConnectorFrameworkFetcher : Fetcher
    {
        static readonly ILongitudeLog m_Logger = new ASLogManager().GetLogger(typeof(ConnectorFrameworkFetcher));

        /// <summary>
        /// Path suffixes appended to _site. They are set only by the parameterised constructor, so
        /// they stay empty after the default constructor.
        /// </summary>
        string _cFwkDocLoaderService = string.Empty;
        string _cHubDocLoaderService = string.Empty;

        /// <summary>
        /// Account, site and version settings, each empty until the constructor finds the matching
        /// key. _domain stays empty for names without a backslash.
        /// </summary>
        string _password = string.Empty;
        string _userName = string.Empty;
        string _domain = string.Empty;
        string _site = string.Empty;
        string _version = string.Empty;

        public ConnectorFrameworkFetcher() { }
        /// <summary>
        /// Keys match case-insensitively and the first match wins. Any exception is logged and
        /// swallowed, so settings read before the failure keep their values and the rest stay
        /// empty.
        /// </summary>
        public ConnectorFrameworkFetcher(List<NameValuePair<string, object>> parameters) : base(parameters)
        {
            try
            {
                _cFwkDocLoaderService = "/_layouts/15/ESC.Search.Services/DocLoader.aspx?SOURCE=";
                _cHubDocLoaderService = "/api/public/load-doc?source=";

                if (parameters.Exists(p => p.Key.Equals("name", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var name = parameters.Where(p => p.Key.Equals("name", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();
                    if (name.Contains('\\'))
                    {
                        _domain = name.Split('\\')[0];
                        _userName = name.Split('\\')[1];
                    }
                    // A name with '@' becomes the user name whole. A name with neither '\' nor '@'
                    // leaves _userName empty, which turns off the HTTP route.
                    if (name.Contains('@'))
                    {
                        _userName = name;
                    }
                }
                if (parameters.Exists(p => p.Key.Equals("password", StringComparison.InvariantCultureIgnoreCase)))
                {
                    _password = parameters.Where(p => p.Key.Equals("password", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();
                }
                if (parameters.Exists(p => p.Key.Equals("site", StringComparison.InvariantCultureIgnoreCase)))
                {
                    _site = parameters.Where(p => p.Key.Equals("site", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString().TrimEnd('/');
                }
                // Only "v2", in any case, selects the hub path. Any other value, or none, selects
                // the older path.
                if (parameters.Exists(p => p.Key.Equals("version", StringComparison.InvariantCultureIgnoreCase)))
                {
                    _version = parameters.Where(p => p.Key.Equals("version", StringComparison.InvariantCultureIgnoreCase)).First().Value.ToString();
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("[ConnectorFrameworkFetcher] error: ", ex);
            }
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            // The domain is not part of this check, so a user name given with '@' and no domain is
            // enough.
            if (!String.IsNullOrEmpty(_site) &&
                !String.IsNullOrEmpty(_userName) &&
                !String.IsNullOrEmpty(_password))
            {
                return GetSearchItemDataUsingDocLoader(requestItem);
            }

            // The service route wraps the returned byte array directly in the response stream.
            DocumentData documentData = (new DocumentServiceClient(SPServiceContext.Current)).GetDocumentData(requestItem.DocumentUri, true);
            FetcherItemResponseMessage result = new FetcherItemResponseMessage();
            result.FileByteStream = new MemoryStream(documentData.filedata);

            string getFilename;
            MetadataItem fileName = documentData.Metadata.FirstOrDefault(md => string.Equals(md.Name, "ESC_FILENAME", StringComparison.InvariantCultureIgnoreCase));
            if (fileName != null)
            {
                getFilename = fileName.AsStringMetadata().Value.First();

                m_Logger.Debug("File name: " + getFilename);
            }
            else
            {
                MetadataItem name = documentData.Metadata.FirstOrDefault(md => string.Equals(md.Name, "Title", StringComparison.InvariantCultureIgnoreCase));
                string baseName = Guid.NewGuid().ToString();

                if (name != null)
                {
                    baseName = name.AsStringMetadata().Value.First();
                }

                m_Logger.Debug("Title: " + baseName);

                // The extension comes from ESCBASE_FILEEXTENSION metadata, else from
                // documentData.extension. When that is empty too, documentData.filename is used as
                // is and the base name is dropped.
                MetadataItem extension = documentData.Metadata.FirstOrDefault(md => string.Equals(md.Name, "ESCBASE_FILEEXTENSION", StringComparison.InvariantCultureIgnoreCase));
                if (extension != null)
                {
                    getFilename = string.Format("file://{0}.{1}", baseName, extension.AsStringMetadata().Value.First());
                }
                else if (string.IsNullOrEmpty(documentData.extension))
                {
                    getFilename = documentData.filename;
                }
                else
                {
                    getFilename = string.Format("file://{0}.{1}", baseName, documentData.extension);
                }

                m_Logger.Debug("File name: " + getFilename);
            }




            // Surrounding double quotes are trimmed from both ends, whichever branch produced the
            // name.
            result.MetaData = new FetcherItemMetaData(getFilename.Trim('"'));
            m_Logger.Debug("Response metadata: " + result.MetaData.FileName);
            return result;
        }

        private FetcherItemResponseMessage GetSearchItemDataUsingDocLoader(FetcherRequestItemData requestItem)
        {
            try
            {
                Uri sourceUri = null;
                // Both addresses are _site plus a suffix plus the quoted, URL-encoded document
                // URI.
                if (_version.Equals("v2", StringComparison.OrdinalIgnoreCase)) {
                    // The newer address format URL-encodes the document URI and wraps it in
                    // literal double quotes. The older format below encodes it the same way inside
                    // the same quotes.
                    sourceUri = new Uri(_site + _cHubDocLoaderService + "\"" + HttpUtility.UrlEncode(requestItem.DocumentUri) + "\"");
                }
                else {
                    sourceUri = new Uri(_site + _cFwkDocLoaderService + "\"" + HttpUtility.UrlEncode(requestItem.DocumentUri) + "\"");
                }
                m_Logger.Debug("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] Request file from: ", sourceUri.ToString());

                HttpWebRequest request = WebRequest.Create(sourceUri) as HttpWebRequest;
                request.Method = "GET";
                // The domain may be empty here, as it is for names given with '@'.
                request.Credentials = new NetworkCredential(_userName, _password, _domain);

                // The using block disposes the response when the helper returns. This is harmless
                // because the helper has already copied the body into a MemoryStream.
                using (HttpWebResponse fileStream = request.GetResponse() as HttpWebResponse)
                {
                    return GetFetcherItemResponseForFile(fileStream);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                m_Logger.Error("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] Please make sure the credentials provided for this fetcher are correct and the user has access to document via DocLoader");
                m_Logger.Error("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] UnauthorizedAccessException: ", ex);
                throw ex;
            }
            catch (WebException ex)
            {
                m_Logger.Error("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] Please make sure the sharepoint site collection is accessible  and the authentication doesn't require a certificate", _site);
                m_Logger.Error("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] WebException: ", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                m_Logger.Error("[ConnectorFrameworkFetcher][GetSearchItemDataUsingDocLoader] error: ", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the response from the loader reply. The body becomes the result stream and the
        /// name comes from the Content-Disposition header.
        /// </summary>
        private FetcherItemResponseMessage GetFetcherItemResponseForFile(HttpWebResponse docLoaderResponse)
        {
            Stream responseStream = docLoaderResponse.GetResponseStream();
            string header = docLoaderResponse.Headers["Content-Disposition"];

            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[8192];
            // Copies the whole body into memory in 8 KB chunks and rewinds it so the caller reads
            // from the start. The caller disposes the response and its stream.
            int bytesRead = responseStream.Read(buffer, 0, 8192);
            while (bytesRead > 0)
            {
                ms.Write(buffer, 0, bytesRead);
                bytesRead = responseStream.Read(buffer, 0, 8192);
            }
            ms.Seek(0, SeekOrigin.Begin);

            // Everything after "filename=" to the end of the header is captured, and only the
            // first match is used. 'attachment; filename="a.docx"' yields '"a.docx"', which the
            // trim turns into a.docx.
            Regex regex = new Regex("filename=(?<filename>.*)", RegexOptions.IgnoreCase);

            FetcherItemResponseMessage result = new FetcherItemResponseMessage(
                                                    new FetcherItemMetaData(regex.Matches(header)[0].Groups["filename"].Value.Trim('"')),
                                                    ms);

            return result;
        }
    }
}
