/*
 * Converts page XML to and from compressed bytes. Serialize encodes the text as UTF-8 and
 * compresses it with LuceneIndexSerializer.Compress. Deserialize inflates the bytes with
 * SharpZipLib's InflaterInputStream and decodes them as UTF-8.
 */
using RallaRen.LongitudePreviewServices.PreviewService;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public static class PageXmlSerializer
    {
        /// <summary>
        /// A null pageXml makes Encoding.UTF8.GetBytes throw ArgumentNullException.
        /// </summary>
        public static byte[] Serialize(string pageXml)
        {
            return LuceneIndexSerializer.Compress(Encoding.UTF8.GetBytes(pageXml));
        }

        /// <summary>
        /// Reads the whole inflated stream, so the input must be the complete compressed output of
        /// Serialize.
        /// </summary>
        public static string Deserialize(byte[] bytes)
        {
            using (var bytesStream = new MemoryStream(bytes))
            using (var uncompress = new InflaterInputStream(bytesStream))
            using (var stringReader = new StreamReader(uncompress, Encoding.UTF8))
            {
                return stringReader.ReadToEnd();
            }
        }
    }

}
