/*
 * Opens a document named by a file URI as a read-only stream and returns it, with its file name,
 * in a fetcher response. GetSearchItemData checks the URI and turns it into a local or UNC path.
 * It then calls GetFetcherItem directly, or through Impersonater.RunAs when the inherited
 * m_Username and m_Password are both set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.LongitudePreviewServices;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Authorization;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Fetchers
{
    public class FileSystemFetcher : SecuredFetcher
    {
        public FileSystemFetcher(List<NameValuePair<string, object>> parameters) : base(parameters)
        { }

        public FileSystemFetcher()
        { }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            if (string.IsNullOrEmpty(requestItem.DocumentUri))
            {
                throw new FetcherInputDataException("Search result Uri is not passed or has incorrect value passed in");
            }
            // if we are not passed a proper file:/// protocol in the search result, we can't get the doc
            if (!requestItem.DocumentUri.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new FetcherInputDataException("FileSystem fetcher can only process urls that start with file://");
            }

            FetcherItemResponseMessage itemData = null;

            string filePath = requestItem.DocumentUri.ToLowerInvariant(); 
            filePath = filePath.Replace("file:", string.Empty);
            if (filePath.Contains(":")) {
                filePath = filePath.Replace("///", string.Empty);
            }
            try
            {
                if (!string.IsNullOrEmpty(m_Username) && !string.IsNullOrEmpty(m_Password))
                {
                    string[] user = m_Username.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    string username = user.Length > 1 ? user[1] : user[0];
                    string domain = user.Length > 1 ? user[0] : string.Empty;
                    itemData = Impersonater.RunAs(username, m_Password, domain, () => GetFetcherItem(filePath));
                }
                else
                {
                    itemData = GetFetcherItem(filePath);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Two string arguments pick the Error(methodName, message) overload, so the log
                // line is this text, then ": ", then the path.
                PreviewLogger.Instance.Error($"[FileSystemFetcher][GetSearchItemData]Please make sure the credentials provided for this fetcher are correct and the user has access to document", filePath);
                PreviewLogger.Instance.Error($"[FileSystemFetcher][GetSearchItemData] UnauthorizedAccessException: ", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error($"[FileSystemFetcher][GetSearchItemData] error: ", ex);
                // Any other failure, such as a missing file, is logged and rewrapped with the
                // SearchUri. The input checks above sit outside this try, so their exceptions pass
                // through unwrapped.
                throw new FetcherInputDataException(" Fetcher failed to retrieve information for document " + requestItem.SearchUri, ex);
            }

            return itemData;
        }

        private FetcherItemResponseMessage GetFetcherItem(string filePath)
        {
            // Escapes such as %20 are decoded only here, after the protocol is stripped and just
            // before the path reaches FileStream.
            filePath = System.Uri.UnescapeDataString(filePath);
            // The stream is not disposed here; it stays open inside the returned message.
            Stream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            return new FetcherItemResponseMessage(new FetcherItemMetaData(Path.GetFileName(filePath)), fileStream);
        }
    }

}
