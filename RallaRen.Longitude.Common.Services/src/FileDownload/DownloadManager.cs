/*
 * Fetches original documents and hands each one on as a stream. Download tries the registered
 * proxies in registration order and uses the first whose CanHandle accepts the URI; with none, it
 * asks the fetcher manager for the URI's fetcher. DownloadFiles runs Download per entry and raises
 * FileDownloaded, whose subscribers take over the stream. DownloadAsPackage wires that event to a
 * packager before downloading, then returns the finished package as a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RallaRen.Longitude.Common.FilePackaging;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace RallaRen.Longitude.Common.FileDownload
{
    public class FileDownloadedEventArgs : EventArgs
    {
        public Uri Uri { get; set; }
        public string FileName { get; set; }
        public Stream Stream { get; set; }
    }

    /// <summary>
    /// Downloads original documents: through the first registered proxy that can handle the URI,
    /// else through the fetcher configured for it. Each file is handed on by FileDownloaded.
    /// </summary>
    public class DownloadManager
    {
        private readonly IFetcherManager m_FetcherManager;
        private readonly List<IDownloadProxy> m_Proxies = new List<IDownloadProxy>();

        public DownloadManager(IFetcherManager fetcherManager)
        {
            m_FetcherManager = fetcherManager;
        }

        public event EventHandler<FileDownloadedEventArgs> FileDownloaded;

        public void RegisterProxy(IDownloadProxy proxy)
        {
            // A null proxy is ignored; the same proxy may be added more than once.
            if (proxy != null)
                m_Proxies.Add(proxy);
        }

        /// <summary>Downloads each URI (the value is its display name, or empty) and raises FileDownloaded.</summary>
        public void DownloadFiles(Dictionary<Uri, string> files)
        {
            foreach (var file in files)
            {
                var descriptor = Download(file.Key);
                // Subscribers must dispose the stream; DownloadFiles does not. An empty or null
                // display name falls back to the name reported by the download.
                FileDownloaded?.Invoke(this, new FileDownloadedEventArgs
                {
                    Uri = file.Key,
                    FileName = string.IsNullOrEmpty(file.Value) ? descriptor.FileName : file.Value,
                    Stream = descriptor.Stream
                });
            }
        }

        public FileDescriptor Download(Uri uri)
        {
            var proxy = m_Proxies.FirstOrDefault(p => p.CanHandle(uri));
            if (proxy != null)
                return proxy.Download(uri);

            var fetcher = m_FetcherManager.GetFetcherForUri(uri.AbsoluteUri);
            // The document URI and the search URI are both the absolute form of the same URI.
            var response = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = uri.AbsoluteUri, SearchUri = uri.AbsoluteUri });
            return new FileDescriptor { FileName = response.MetaData.FileName, Stream = response.FileByteStream };
        }

        /// <summary>Downloads the files into one package and returns its bytes.</summary>
        public static byte[] DownloadAsPackage(DownloadManager downloadManager, IFilePackager packager, Dictionary<Uri, string> files)
        {
            // The handler has to be attached before DownloadFiles runs; it disposes each stream
            // after the packager has copied it in.
            downloadManager.FileDownloaded += (sender, args) =>
            {
                using (args.Stream)
                    packager.AddEntry(args.FileName, args.Stream);
            };
            downloadManager.DownloadFiles(files);

            using (var package = packager.GetPackage())
            using (var result = new MemoryStream())
            {
                package.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
