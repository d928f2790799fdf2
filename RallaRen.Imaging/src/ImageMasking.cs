namespace RallaRen
{
	/// <summary>
	/// Field order is R, G, B, A, which is not the byte order of a locked GDI+ 32bpp ARGB bitmap
	/// (B, G, R, A), so these structs cannot be copied to or from LockBits memory as they are.
	/// </summary>
	public struct Pixel32
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public Pixel32(byte alpha, byte red, byte green, byte blue)
		{
			A = alpha;
			R = red;
			G = green;
			B = blue;
		}

		public Pixel32(int alpha, int red, int green, int blue)
			: this((byte) alpha, (byte) red, (byte) green, (byte) blue)
		{
		}

		/// <summary>
		/// Create an integer from ARGB components
		/// </summary>
		/// <param name="alpha">Alpha channel (between 0 and 255)</param>
		/// <param name="red">Red channel (between 0 and 255)</param>
		/// <param name="green">Green channel (between 0 and 255)</param>
		/// <param name="blue">Blue channel (between 0 and 255)</param>
		/// <returns></returns>
		public static int MakeARGBInt(byte alpha, byte red, byte green, byte blue )
		{
			// Example: alpha 255, red 1, green 2, blue 3 gives 0xFF010203; an alpha of 128 or more
			// sets the sign bit, so the int is negative.
			return blue + (green << 8) + (red << 16) + (alpha << 24);
		}

		/// <summary>
		/// Create an integer from ARGB components
		/// </summary>
		/// <param name="alpha">Alpha channel (between 0 and 255)</param>
		/// <param name="red">Red channel (between 0 and 255)</param>
		/// <param name="green">Green channel (between 0 and 255)</param>
		/// <param name="blue">Blue channel (between 0 and 255)</param>
		/// <returns></returns>
		public static int MakeARGBInt(int alpha, int red, int green, int blue )
		{
			return blue + (green << 8) + (red << 16) + (alpha << 24);
		}
	}

	public enum ColorPaletteFlag
	{
		/// <summary>
		/// These values are bit positions in ColorPalette.Flags: 0 is the empty mask, and 2 is the
		/// halftone bit only as a mask value.
		/// </summary>
		ContainsAlpha = 0,
		GrayscaleValues = 1,
		HalftoneValues = 2
	}

	public static class ImageMasking
	{
		public static void ApplyBitmapMask(ref Pixel32[][] imagePixelMatrix, Pixel32[][] maskPixelMatrix, int xOffset, int yOffset)
		{
			// Outer index x walks mask columns and is shifted by xOffset; inner index y walks rows
			// and is shifted by yOffset.
			for (int x = 0; x < maskPixelMatrix[0].Length; x++)
			{
				// The width is taken from row 0 of each jagged matrix, so all rows must be at
				// least that long.
				if (x + xOffset >= imagePixelMatrix[0].Length)
					break;

				for (int y = 0; y < maskPixelMatrix.GetLength(0); y++)
				{
					if (y + yOffset >= imagePixelMatrix.GetLength(0))
						break;

					if (maskPixelMatrix[y][x].A == 0)
					{
						// Pixels masked out become transparent white; pixels with mask alpha other
						// than 0 are left untouched.
						imagePixelMatrix[y + yOffset][x + xOffset].A = 0;
						imagePixelMatrix[y + yOffset][x + xOffset].R = 255;
						imagePixelMatrix[y + yOffset][x + xOffset].G = 255;
						imagePixelMatrix[y + yOffset][x + xOffset].B = 255;
					}
				}
			}
		}

		public static void ApplyBitmapMask(ref Pixel32[][] imagePixelMatrix, Pixel32[][] maskPixelMatrix)
		{
			ApplyBitmapMask(ref imagePixelMatrix, maskPixelMatrix, 0, 0);
		}
	}
}
