/*
 * Turns a Lucene RAMDirectory into one zlib-compressed byte array and back. Serialize writes a
 * file count, then each file's name, length and bytes through a BinaryWriter, and deflates the
 * result with Compress. Deserialize inflates the data and reads the same layout into a new
 * RAMDirectory, so the two methods must keep field order and widths in step.
 */
namespace RallaRen.LongitudePreviewServices.PreviewService
{
    using System.IO;
    using ICSharpCode.SharpZipLib.Zip.Compression;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
    using Lucene.Net.Store;

    public static class LuceneIndexSerializer
    {
        public static byte[] Serialize(RAMDirectory directory)
        {
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                var fileNames = directory.ListAll();
                writer.Write((long)fileNames.Length);

                for (var i = 0; i < fileNames.Length; i++)
                {
                    // BinaryWriter prefixes the string with its encoded length, which ReadString
                    // in Deserialize relies on.
                    writer.Write(fileNames[i]);

                    using (var input = directory.OpenInput(fileNames[i], IOContext.READ))
                    {
                        writer.Write(input.Length);
                        var data = new byte[input.Length];
                        // Each file is read in one call into an array of its full length, so a
                        // file's length must fit in an int.
                        input.ReadBytes(data, 0, (int)input.Length);
                        writer.Write(data);
                    }
                }

                writer.Flush();

                return Compress(stream.ToArray());
            }
        }

        public static RAMDirectory Deserialize(byte[] bytes)
        {
            var directory = new RAMDirectory();

            using (var stream = new MemoryStream(bytes))
            using (var compressedStream = new InflaterInputStream(stream))
            using (var reader = new BinaryReader(compressedStream))
            {
                // The count is read as Int64 because Serialize writes it as long; any width
                // mismatch would misalign every later field.
                var fileCount = reader.ReadInt64();

                for (var i = 0; i < fileCount; i++)
                {
                    var fileName = reader.ReadString();
                    var fileLength = reader.ReadInt64();
                    var data = reader.ReadBytes((int)fileLength);

                    using (var output = directory.CreateOutput(fileName, IOContext.DEFAULT))
                    {
                        output.WriteBytes(data, (int)fileLength);
                    }
                }                
            }

            return directory;
        }

        internal static byte[] Compress(byte[] input)
        {
            var deflater = new Deflater();
            
            deflater.SetLevel(Deflater.BEST_COMPRESSION);
            deflater.SetInput(input);
            // Finish marks the input as complete, so the loop below drains the whole compressed
            // stream until IsFinished turns true.
            deflater.Finish();

            var outputStream = new MemoryStream(input.Length);
            var buffer = new byte[1024];

            while (!deflater.IsFinished)
            {
                var compressedLength = deflater.Deflate(buffer);
                outputStream.Write(buffer, 0, compressedLength);
            }

            return outputStream.ToArray();
        }
    }
}
