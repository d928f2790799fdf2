using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher
{
    public class FileSystemFetcher : SecuredFetcher
    {
        private static readonly ILongitudeLog m_Logger = new ASLogManager().GetLogger(typeof(FileSystemFetcher));

        public FileSystemFetcher(List<NameValuePair<string, object>> parameters)
            : base(parameters)
        {
        }

        public FileSystemFetcher()
        {
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            FetcherItemResponseMessage response;

            if (String.IsNullOrEmpty(requestItem.DocumentUri))
            {
                var ex = new FetcherInputDataException("Search result Uri is not passed or has incorrect value passed in");
               
                m_Logger.Debug("Document Uri: " + requestItem.DocumentUri);
                m_Logger.Error(ex.ToString());

                throw ex;
            }
            if (!requestItem.DocumentUri.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
            {
                var ex = new FetcherInputDataException("FileSystem fetcher can only process urls that start with file://");
               
                m_Logger.Debug("Document Uri: " + requestItem.DocumentUri);
                m_Logger.Error(ex.ToString());

                throw ex;
            }
            // The path keeps its case (case-sensitive file systems); the scheme checked above is dropped.
            var pathName = requestItem.DocumentUri.Substring("file:".Length);
            if (pathName.Contains(":"))
            {
                pathName = pathName.Replace("///", string.Empty);
            }
            
            try
            {
                if (!String.IsNullOrEmpty(m_Username) && !String.IsNullOrEmpty(m_Password))
                {
                    var userNameInfo = m_Username.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    string userName = userNameInfo.Length > 1 ? userNameInfo[1] : userNameInfo[0];
                    string domain = userNameInfo.Length > 1 ? userNameInfo[0] : String.Empty;

                    if (!ImpersonateValidUser(userName, domain, m_Password))
                    {
                        SecurityException ex = new SecurityException();
                        
                        m_Logger.Debug(ex.Message);
                        throw ex;
                    }
                }
                // Unescaping runs after the slash handling, so "%20" turns into a space only in
                // the final path.
                pathName = Uri.UnescapeDataString(pathName);

                m_Logger.Debug("File path: " + pathName);

                // The stream passes to the response and is not closed here, so the caller must
                // dispose it.
                var docContent = new FileStream(pathName, FileMode.Open, FileAccess.Read);

                response = new FetcherItemResponseMessage(new FetcherItemMetaData(Path.GetFileName(pathName)),
                                                                docContent);

                m_Logger.Debug("Response metadata: " + response.MetaData.FileName);
            }
            catch (Exception ex)
            {
                // This also wraps the SecurityException from failed impersonation; the message
                // names SearchUri, not the DocumentUri that was opened.
                var eEx = new FetcherInputDataException(" Fetcher failed to retrieve information for document " + requestItem.SearchUri,
                    ex);
                
                m_Logger.Error(eEx.ToString());
                throw eEx;
            }
            finally
            {
                // Repeats the credential check from the try block, so undo runs whenever both
                // credentials are set.
                if (!String.IsNullOrEmpty(m_Username) && !String.IsNullOrEmpty(m_Password))
                {
                    UndoImpersonation();
                }
            }
            return response;
        }
    }
}
