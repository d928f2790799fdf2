/*
 * Packages the original files of the selected notebook items into a zip archive. Export collects
 * one URI per distinct document from the pages whose Order is in the selected set. It then
 * downloads those files through a DownloadManager into a ZipPackager and returns the archive
 * bytes.
 */
using RallaRen.Library.Entities;
using RallaRen.Longitude.Common.FileDownload;
using RallaRen.Longitude.Common.FilePackaging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
    public class ZipExportWorker : IExportWorker
    {
        private readonly UnityContainerLoader m_UnityContainerLoader;
        private HashSet<int> m_SelectedWorkspaceItems;

        public ZipExportWorker(UnityContainerLoader unityContainerLoader, string selectedWorkspaceItems)
        {
            m_UnityContainerLoader = unityContainerLoader;
            // Parsed the same way as in OfficeExportWorker: "2,4" gives {2, 4}, empty entries are
            // dropped, and a non-numeric entry throws.
            m_SelectedWorkspaceItems = new HashSet<int>(selectedWorkspaceItems.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => System.Convert.ToInt32(x.Trim())));
        }

        public byte[] Export(List<NotebookPage> pages, IDownloadProxy downloadProxy)
        {
            var files = new Dictionary<Uri, string>();

            for (int i = 0; i < pages.Count; i++)
            {
                // A document selected on several pages is added once, with the title of the first
                // such page. The duplicate test compares the URI strings as given.
                if (m_SelectedWorkspaceItems.Contains(pages[i].Order))
                {
                    //check for duplicate file 
                    if (!files.Any(uri => uri.Key.OriginalString == pages[i].DocumentUri))
                        files.Add(new Uri(pages[i].DocumentUri), pages[i].DocumentTitle);
                }
            }

            IFilePackager packager = new ZipPackager();

            DownloadManager downloadManager = new DownloadManager(m_UnityContainerLoader.FetcherManager);
            downloadManager.RegisterProxy(downloadProxy);

            byte[] result = null;
            try
            {
                result = DownloadManager.DownloadAsPackage(downloadManager, packager, files);
            }
            catch (Exception ex)
            {
                // Any download or packaging failure is rethrown as a general Exception whose
                // message includes the original exception's full text.
                throw new Exception("Export timeout. Make sure that 'SharePoint/SharePoint Online' and 'File System' fetchers are configured! Original error: " + ex);
            }
            return result;
        }
    }
}
