/*
 * Copies any readable stream fully into memory and returns a rewound MemoryStream, closing the
 * source.
 */
using System.IO;

namespace RallaRen.DocumentPreviewGeneration.Common
{
    public static class StreamConverter
    {
        /// <summary>
        /// Returns a clone of a stream with MemoryStream type as storage
        /// </summary>
        public static MemoryStream GetMemoryStreamDataStorage(Stream data){
            MemoryStream storageData = new MemoryStream();
            byte[] buffer = new byte[8192];
            // Reads in 8 KB chunks until Read returns 0, so sources of unknown length are handled.
            int count = data.Read(buffer, 0, 8192);
            while (count > 0)
            {
                storageData.Write(buffer, 0, count);
                count = data.Read(buffer, 0, 8192);
            }

            // The source is closed here, so callers must not reuse it.
            data.Close();
            // Rewinding lets the caller read from the start.
            storageData.Seek(0, SeekOrigin.Begin);
            return storageData;
        }
    }
}
