using System.IO;

namespace RallaRen
{
    /// <summary>
    /// One stream of a compound file, read whole into memory. Besides the Stream members it
    /// offers the shortcuts the binary converters call: read to fill a buffer, read a count,
    /// and read from an absolute position of the stream.
    /// </summary>
    public class InternalFileStream : MemoryStream
    {
        public InternalFileStream(byte[] data)
            : base(data, false)
        {
        }

        /// <summary>Reads buffer.Length bytes from the current position.</summary>
        public int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        /// <summary>Reads count bytes from the current position into the start of buffer.</summary>
        public int Read(byte[] buffer, int count)
        {
            return Read(buffer, 0, count);
        }

        /// <summary>Reads count bytes starting at the absolute stream position into buffer at offset.</summary>
        public int Read(byte[] buffer, int offset, int count, int position)
        {
            Seek(position, SeekOrigin.Begin);
            return Read(buffer, offset, count);
        }
    }
}
