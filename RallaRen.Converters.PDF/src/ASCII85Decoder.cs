/*
 * Turns ASCII85 text into raw bytes: each group of five characters from '!' to 'u' becomes four
 * bytes, whitespace is skipped, a lone 'z' stands for four zero bytes and '~' ends the input. A
 * trailing group of two, three or four characters yields one, two or three bytes.
 */
using System.IO;

namespace RallaRen
{
	/// <summary>
	/// Decodes bytes using the Ascii85 algorithm.
	/// </summary>
	internal static class ASCII85Decoder
	{
		public static byte[] Decode(byte[] inp)
		{
			MemoryStream result = new MemoryStream();
			int indexer = 0;
			int[] chars = new int[5];
			for (int i = 0; i < inp.Length; i++)
			{
				int ch = inp[i] & 0xff;
				if (ch == '~')
				{
					break; //end of stream
				}
				if (StringUtils.WhiteSpace((char)ch))
				{
					continue;
				}
				// 'z' counts only at a group boundary; in the middle of a group it falls through
				// to the range check and throws.
				if (ch == 'z' && indexer == 0)
				{
					result.WriteByte(0);
					result.WriteByte(0);
					result.WriteByte(0);
					result.WriteByte(0);
					continue;
				}
				if (ch < '!' || ch > 'u')
				{
					throw new InvalidParameterException("Illegal character in ASCII85Decode.");
				}
				// Stores the digit in base 85, so '!' is 0 and 'u' is 84.
				chars[indexer] = ch - '!';
				indexer++;
				if (indexer == 5)
				{
					indexer = 0;
					int r = 0;
					for (int j = 0; j < 5; ++j)
					{
						r = r * 85 + chars[j];
					}
					result.WriteByte((byte)(r >> 24));
					result.WriteByte((byte)(r >> 16));
					result.WriteByte((byte)(r >> 8));
					result.WriteByte((byte)r);
				}
			}
			int ll = 0;
			if (indexer == 2)
			{
				ll = (chars[0] * 85 * 85 * 85 * 85 + (chars[1] * 85 * 85 * 85) + 85 * 85 * 85 + 85 * 85 + 85);
				result.WriteByte((byte)(ll >> 24));
			}
			else if (indexer == 3)
			{
				ll = (chars[0] * 85 * 85 * 85 * 85 + (chars[1] * 85 * 85 * 85) + (chars[2] * 85 * 85) + 85 * 85 + 85);
				result.WriteByte((byte)(ll >> 24));
				result.WriteByte((byte)(ll >> 16));
			}
			else if (indexer == 4)
			{
				ll = (chars[0] * 85 * 85 * 85 * 85 + (chars[1] * 85 * 85 * 85) + (chars[2] * 85 * 85) + (chars[3] * 85) + 85);
				result.WriteByte((byte)(ll >> 24));
				result.WriteByte((byte)(ll >> 16));
				result.WriteByte((byte)(ll >> 8));
			}
			return result.ToArray();
		}
	}
}
