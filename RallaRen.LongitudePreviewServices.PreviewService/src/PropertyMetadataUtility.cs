/*
 * Copies a stream's contents into a byte array.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RallaRen.LongitudePreviewServices.PreviewService
{
    public class PropertyMetadataUtility
    {
        public static byte[] GetBytes(Stream stream)
        {
            var bytes = new byte[stream.Length];
            // One Read from the current position into an array sized by Length; the stream must
            // support Length.
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
        
    }
}
