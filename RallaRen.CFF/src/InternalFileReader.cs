using System.IO;

namespace RallaRen
{
    /// <summary>
    /// Little-endian reader over a compound file stream (or any stream), sharing the stream's
    /// position like a BinaryReader.
    /// </summary>
    public class InternalFileReader : BinaryReader
    {
        public InternalFileReader(Stream stream)
            : base(stream)
        {
        }

        /// <summary>Seeks to the absolute offset and reads count bytes; the position stays after them.</summary>
        public byte[] ReadBytes(long offset, int count)
        {
            BaseStream.Seek(offset, SeekOrigin.Begin);
            return ReadBytes(count);
        }
    }
}
