using System;
using System.IO;

namespace RallaRen.Longitude.Common.FileDownload
{
    /// <summary>Downloads an original document (for exports) from where it is stored.</summary>
    public interface IDownloadProxy
    {
        bool CanHandle(Uri uri);
        FileDescriptor Download(Uri uri);
    }

    public class FileDescriptor
    {
        public string FileName { get; set; }
        public Stream Stream { get; set; }
    }
}
