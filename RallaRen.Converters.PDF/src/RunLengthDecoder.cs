/*
 * Expands PDF RunLength data in two passes: GetDecodedLength walks the input once to size the
 * output array exactly, then Decode walks it again and copies the bytes.
 */
using System;

namespace RallaRen
{
	internal static class RunLengthDecoder
	{
		public static int GetDecodedLength(byte[] inp)
		{
			int length = 0;
			int i = 0;
			while (i < inp.Length)
			{
				// A length byte n from 0 to 127 means the next n+1 bytes are literal; 129 to 255
				// means the following byte repeats 257-n times (254 repeats it three times); 128
				// ends the data.
				if (inp[i] <= 127)
				{
					length += inp[i] + 1;
					i += 1 + inp[i] + 1;
				}
				else if (inp[i] >= 129)
				{
					length += 257 - inp[i];
					i += 2;
				}
				else // EOD
				{
					return length;
				}
			}
			return length;
		}

		public static byte[] Decode(byte[] inp)
		{
			byte[] output = new byte[GetDecodedLength(inp)];
			int i = 0;
			int outputIndex = 0;
			while (i < inp.Length)
			{
				if (inp[i] <= 127)
				{
					Array.Copy(inp,i+1,output,outputIndex,1+inp[i]);
					outputIndex += inp[i] + 1;
					i += 1 + inp[i] + 1;
				}
				else if (inp[i] >= 129)
				{
					for (int j = 0; j < 257 - inp[i]; j++)
					{
						output[outputIndex++] = inp[i+1];
					}
					i += 2;
				}
				else // EOD
				{
					return output;
				}
			}
			return output;
		}
	}
}
