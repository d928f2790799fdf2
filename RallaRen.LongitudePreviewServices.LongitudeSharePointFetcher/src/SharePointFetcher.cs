/*
 * Loads a document's bytes either through the SharePoint server object model or over HTTP with
 * network credentials, and wraps them with the file name in a fetcher response. The constructor
 * reads the parameter list once to decide the mode and, for remote mode, to fill the user name,
 * domain and password fields. GetSearchItemData then picks the path by that flag. Both paths end
 * in GetFetcherItemResponseForFile, which copies the source stream into a memory stream rewound to
 * its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.Longitude.Logging.SharePoint;

using RallaRen.Longitude.Logging;
using Microsoft.SharePoint;

namespace RallaRen.LongitudePreviewServices.LongitudeSharePointFetcher
{
    public class SharePointFetcher : Fetcher
    {
        /// <summary>
        /// Set once in the constructor; false selects the local object model path, and any failure
        /// while reading parameters also resets it to false.
        /// </summary>
        private bool m_RemoteConnection;
        private string m_Password = string.Empty;
        private string m_UserName = string.Empty;
        private string m_Domain = string.Empty;

        private static readonly ILongitudeLog m_Logger = new ASLogManager().GetLogger(typeof(SharePointFetcher));

        public SharePointFetcher() { }

        /// <summary>
        /// Parameter keys are matched case-insensitively and the first match wins. Exceptions are
        /// caught here, so a bad value, such as RemoteConnection "yes" failing bool.Parse, leaves
        /// the fetcher in local mode instead of failing construction.
        /// </summary>
        public SharePointFetcher(List<NameValuePair<string, object>> parameters)
            : base(parameters)
        {
            try
            {
                if (parameters.Exists(p => p.Key.Equals("RemoteConnection", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var param = parameters.FirstOrDefault(parameter => parameter.Key.Equals("RemoteConnection", StringComparison.InvariantCultureIgnoreCase));

                    m_RemoteConnection = bool.Parse(param.Value.ToString());
                }

                m_Logger.Debug("Remote connection: " + m_RemoteConnection);

                if (m_RemoteConnection)
                {
                    string userName = GetUsernameParameter(parameters);
                    if (userName != null)
                    {
                        m_UserName = userName;

                        if (m_UserName.Contains('\\'))
                        {
                            m_Domain = m_UserName.Split('\\')[0];
                            m_UserName = m_UserName.Split('\\')[1];
                        }
                        // Runs after the backslash split, so for a principal name in name@domain
                        // form the part after @ becomes the domain and the part before it the
                        // user.
                        if (m_UserName.Contains('@'))
                        {
                            m_Domain = m_UserName.Split('@')[1];
                            m_UserName = m_UserName.Split('@')[0];
                        }
                    }

                    // An explicit Domain parameter is read after the user name, so it overrides
                    // any domain taken from it.
                    if (parameters.Exists(p => p.Key.Equals("Domain", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        var param = parameters.FirstOrDefault(parameter => parameter.Key.Equals("Domain", StringComparison.InvariantCultureIgnoreCase));

                        m_Domain = param.Value.ToString();
                    }

                    if (parameters.Exists(p => p.Key.Equals("Password", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        var param = parameters.FirstOrDefault(parameter => parameter.Key.Equals("Password", StringComparison.InvariantCultureIgnoreCase));

                        m_Password = param.Value.ToString();
                    }

                    m_Logger.Debug("Domain: " + m_Domain);
                    m_Logger.Debug("Username: " + m_UserName);
                }
            }
            catch (Exception ex)
            {
                m_Logger.Debug(ex.Message);
                m_RemoteConnection = false;
            }
        }

        /// <summary>
        /// "name" is checked before "UserName", so when both are present "name" wins; a non-string
        /// value would throw on the cast and be caught by the constructor.
        /// </summary>
        private string GetUsernameParameter(List<NameValuePair<string, object>> parameters)
        {
            if (parameters.Exists(p => p.Key.Equals("name", StringComparison.InvariantCultureIgnoreCase)))
            {
                return (string)parameters.FirstOrDefault(parameter => parameter.Key.Equals("name", StringComparison.InvariantCultureIgnoreCase)).Value;
            }
            if (parameters.Exists(p => p.Key.Equals("UserName", StringComparison.InvariantCultureIgnoreCase)))
            {
                return (string)parameters.FirstOrDefault(parameter => parameter.Key.Equals("UserName", StringComparison.InvariantCultureIgnoreCase)).Value;
            }
            return null;
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            try
            {
                if (!m_RemoteConnection)
                {
                    FetcherItemResponseMessage searchResponseItem = null;

                    // SPSite resolves the site collection from the full document URI, and OpenWeb
                    // opens the web that contains it; both are disposed when the block ends, after
                    // the file has been copied into memory.
                    using (var site = new SPSite(requestItem.DocumentUri))
                    {
                        using (var web = site.OpenWeb())
                        {
                            var file = web.GetFile(requestItem.DocumentUri);                            
                            // Turning slashes into backslashes lets Path.GetFileName take the last
                            // segment, so ".../Docs/Report.DOCX" gives "report.docx".
                            String filePath = requestItem.DocumentUri.ToLowerInvariant().Replace("/", @"\");

                            var responseStream = file.OpenBinaryStream();

                            searchResponseItem = GetFetcherItemResponseForFile(filePath, responseStream);
                            m_Logger.Debug("Filepath: " + filePath);
                            m_Logger.Debug("Response metadata: " + searchResponseItem.MetaData.FileName);
                        }
                    }
                    return searchResponseItem;
                }

                using (var client = new WebClient())
                {
                    // Without a domain the two-argument credential is used, leaving its domain
                    // empty.
                    if (!string.IsNullOrEmpty(m_Domain))
                    {
                        client.Credentials = new NetworkCredential(m_UserName, m_Password, m_Domain);
                    }
                    else
                    {
                        client.Credentials = new NetworkCredential(m_UserName, m_Password);
                    }

                    using (var responseStream = client.OpenRead(requestItem.DocumentUri))
                    {
                        // The raw URI is passed as the path here; Path.GetFileName also splits on
                        // forward slashes, so the last segment still becomes the file name, with
                        // its case kept.
                        var searchResponseItem = GetFetcherItemResponseForFile(requestItem.DocumentUri, responseStream);
                        m_Logger.Debug("Document uri: " + requestItem.DocumentUri);
                        m_Logger.Debug("Response metadata: " + searchResponseItem.MetaData.FileName);
                        return searchResponseItem;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged together with the mode and rethrown unchanged, so
                // callers still see the original failure.
                m_Logger.Debug("Remote connection: " + m_RemoteConnection);
                m_Logger.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads in 8192-byte chunks until Read returns 0, so streams of unknown length, such as a
        /// network response, are copied whole.
        /// </summary>
        private FetcherItemResponseMessage GetFetcherItemResponseForFile(string filePath, Stream stream)
        {
            MemoryStream memStream = new MemoryStream();
            byte[] bufferForMemoryStream = new byte[8192];
            int bytesReadMemStream = stream.Read(bufferForMemoryStream, 0, 8192);
            while (bytesReadMemStream > 0)
            {
                memStream.Write(bufferForMemoryStream, 0, bytesReadMemStream);
                bytesReadMemStream = stream.Read(bufferForMemoryStream, 0, 8192);
            }
            // Rewinding is required; otherwise a consumer reading the returned stream would start
            // at its end and see no bytes.
            memStream.Seek(0, SeekOrigin.Begin);

            return new FetcherItemResponseMessage(new FetcherItemMetaData(Path.GetFileName(filePath)), memStream);
        }

    }
}
