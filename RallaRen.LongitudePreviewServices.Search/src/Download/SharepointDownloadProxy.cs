using System;
using System.IO;
using RallaRen.Longitude.Common.FileDownload;
using Microsoft.SharePoint;

namespace RallaRen.LongitudePreviewServices.Search.Download
{
    /// <summary>
    /// Receives download urls and decides if it can handle them by checking if
    /// there is an SPSite in the same URL. 
    /// </summary>
    public class SharepointDownloadProxy : IDownloadProxy
    {
        /// <summary>
        /// Probes by opening an SPSite on the URL; any exception while opening means no site lives
        /// at that address, so the proxy declines rather than failing the download.
        /// </summary>
        public bool CanHandle(Uri uri)
        {
            try
            {
                // The site is disposed at once; only whether the constructor succeeds matters
                // here.
                using (var site = new SPSite(uri.AbsoluteUri))
                {
                }
                return true;
            }catch(Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the whole file into memory so the SPSite and SPWeb can be disposed before the
        /// caller reads the stream.
        /// </summary>
        public FileDescriptor Download(Uri uri)
        {
            using (var site = new SPSite(uri.AbsoluteUri))
            {
                using (var web = site.OpenWeb())
                {
                    
                    var file = SPWebExtensions.GetFileStream(web, uri);
                    var data = new Byte[4096];
                    int count;
                    var fileStream = file.OpenBinaryStream();
                    var outputStream = new MemoryStream();
                    // Reads in 4096-byte chunks until Read returns zero; a file of 1000 bytes
                    // takes one write and then one empty read.
                    do
                    {
                        count = fileStream.Read(data, 0, data.Length);
                        if (count > 0)
                        {
                            outputStream.Write(data, 0, count);
                        }
                    }
                    while (count > 0);
                    fileStream.Close();
                    // Rewinds the copy so the caller reads from the first byte instead of the end.
                    outputStream.Seek(0,SeekOrigin.Begin);
                    return new FileDescriptor
                    {
                        FileName = file.Name,
                        Stream = outputStream
                    };
                }
            }
        }
    }
    /// <summary>
    /// Groups extension methods for SPWeb objects. 
    /// </summary>
    public static class SPWebExtensions
    {
        /// <summary>
        /// Retrieves a sharepoint file for a specific URI. This must be a direct read
        /// (without using webdav). The method takes the URI and asks the SharePoint 
        /// web for the file at that address. 
        /// </summary>
        /// <param name="web">The site for which to find the SPFile.</param>
        /// <param name="uri">The URI of the file</param>
        /// <returns>The SPFile found at the URI</returns>
        /// <exception cref="FileNotFoundException"> If the file does not exist. </exception>
        public static SPFile GetFileStream(SPWeb web, Uri uri)
        {
            // Resolves by absolute URL within the given web; folders and anything other than an
            // SPFile fall through to the exception.
            var item = web.GetFileOrFolderObject(uri.AbsoluteUri);
            if (item is SPFile)
            {
                return (SPFile)item;
            }

            throw new FileNotFoundException();
        }
    }



}
