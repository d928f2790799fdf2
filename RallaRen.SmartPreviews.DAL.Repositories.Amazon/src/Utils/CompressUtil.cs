/*
 * Gzip extension methods for strings and byte arrays. Compressed bytes start with a 4-byte header
 * holding the uncompressed length, written by BitConverter in machine byte order, followed by the
 * gzip data. Decompress reads that header to size its output. The string versions chain UTF-8,
 * compression and Base64 and reverse them, so Decompress accepts only what Compress produced.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Utils
{
    public static class CompressUtil
    {
        public static string Compress(this string text)
        {
            return Convert.ToBase64String(Compress(Encoding.UTF8.GetBytes(text)));
        }

        public static string Decompress(this string compressedText)
        {
            byte[] uncompressedBuffer = Decompress(Convert.FromBase64String(compressedText));
            return Encoding.UTF8.GetString(uncompressedBuffer);
        }

        public static byte[] Compress(this byte[] buffer)
        {
            var memoryStream = new MemoryStream();

            // leaveOpen is true so the memory stream survives disposing the gzip stream; that
            // disposal has to come first because it writes the final compressed block.
            using (var compressionStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                compressionStream.Write(buffer, 0, buffer.Length);
            }

            // NOTE: Position must be Zero
            memoryStream.Position = 0;
            var compressedBuffer = new byte[memoryStream.Length];
            memoryStream.Read(compressedBuffer, 0, compressedBuffer.Length);

            // For example, a 1000-byte input compressing to 300 bytes gives a 304-byte result
            // whose first 4 bytes hold 1000.
            var gZipBuffer = new byte[compressedBuffer.Length + 4];

            Buffer.BlockCopy(compressedBuffer, 0, gZipBuffer, 4, compressedBuffer.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
            return gZipBuffer;
        }

        /// <summary>
        /// Reverses Compress: with that 304-byte buffer it reads 1000 from the header, copies the
        /// 300 gzip bytes into a stream and decompresses them into a 1000-byte array. If the data
        /// ends early, the remaining bytes stay zero.
        /// </summary>
        public static byte[] Decompress(this byte[] compressedBuffer)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Buffers shorter than 4 bytes make ToInt32 throw, and a negative stored length
                // makes the array allocation fail.
                var dataLength = BitConverter.ToInt32(compressedBuffer, 0);
                memoryStream.Write(compressedBuffer, 4, compressedBuffer.Length - 4);

                var buffer = new byte[dataLength];

                memoryStream.Position = 0;
                using (var decompressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    // Reads repeat until the buffer sized from the stored length is full; the result is
                    // only as long as that header says.
                    int offset = 0;
                    int read;
                    while (offset < buffer.Length && (read = decompressionStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                return buffer;
            }
        }
    }
}
