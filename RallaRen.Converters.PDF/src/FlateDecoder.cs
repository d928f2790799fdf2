/*
 * Inflates a zlib-wrapped Flate stream by dropping the two-byte zlib header and feeding the rest
 * to DeflateStream, copying decompressed chunks into a growing output until Read returns zero.
 */
using System.IO.Compression;
using System.IO;
using System.Linq;

namespace RallaRen
{
	internal static class FlateDecoder
	{
		public static byte[] Decode(byte[] data)
		{
			int start = 2;
			//Flate decoding has additional headers that are not compliant with .NET :(
			byte[] defData = new byte[data.Length - start];
			for (int i = 0; i < defData.Length; i++)
			{
				defData[i] = data[i + start];
			}
			using (MemoryStream stream = new MemoryStream(defData))
			using (MemoryStream output = new MemoryStream())
			{
				using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
				{
					// The buffer is only as large as the compressed data; the loop reads as many
					// chunks as the output needs.
					byte[] buffer = new byte[defData.Length];
					int i = deflateStream.Read(buffer, 0, buffer.Length);
					while (i != 0)
					{
						output.Write(buffer, 0, i);
						i = deflateStream.Read(buffer, 0, buffer.Length);
					}
				}
				return output.ToArray();
			}
		}
	}
}
