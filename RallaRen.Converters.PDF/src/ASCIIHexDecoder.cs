/*
 * Turns hexadecimal text into bytes, two digits per byte, skipping whitespace and stopping at '>';
 * any other non-hex character throws.
 */
using System;
using System.IO;
using System.Linq;

namespace RallaRen
{
	internal static class ASCIIHexDecoder
	{
		public static byte[] Decode(byte[] inBytes)
		{
			MemoryStream resultStream = new MemoryStream();
			bool firstHex = true;
			int firstDigit = 0;
			for (int i = 0; i < inBytes.Length; i++)
			{
				int ch = inBytes[i] & 0xff;
				if (ch == '>')
				{
					break;
				}
				if (char.IsWhiteSpace((char)ch))
				{
					continue;
				}
				int digit = StringUtils.GetHex((char)ch);
				if (digit == -1)
				{
					throw new InvalidParameterException("Illegal character in ASCIIHexDecode.");
				}
				if (firstHex)
				{
					firstDigit = digit;
				}
				else
				{
					resultStream.WriteByte((byte)((firstDigit << 4) + digit));
				}
				firstHex = !firstHex;
			}
			// An odd digit count leaves a pending high nibble, which is written with a zero low
			// nibble, so "A" gives 0xA0.
			if (!firstHex)
			{
				resultStream.WriteByte((byte)(firstDigit << 4));
			}
			return resultStream.ToArray();
		}
	}
}
