/*
 * Stores page XML as UTF-8 bytes deflated by LuceneIndexSerializer.Compress, and restores it by
 * inflating and decoding UTF-8; InflaterInputStream reads the zlib format that Compress writes.
 */
namespace RallaRen.LongitudePreviewServices.PreviewService
{
    using System.IO;
    using System.Text;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

    public static class PageXmlSerializer
    {
        public static byte[] Serialize(string pageXml)
        {
            var xmlBytes = Encoding.UTF8.GetBytes(pageXml);

            return LuceneIndexSerializer.Compress(xmlBytes);
        }

        public static string Deserialize(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var inf = new InflaterInputStream(stream))
            using (var reader = new StreamReader(inf, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
