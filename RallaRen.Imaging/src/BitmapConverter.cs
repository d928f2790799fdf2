using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RallaRen
{
	/// <summary>
	/// Turns a bitmap (as made by new Bitmap(image, size): 32bpp ARGB, with the source palette
	/// copied onto it) into another pixel format.
	/// </summary>
	internal static class BitmapConverter
	{
		public static Bitmap Convert(Bitmap source, PixelFormat format)
		{
			var rect = new Rectangle(0, 0, source.Width, source.Height);
			if ((format & PixelFormat.Indexed) != PixelFormat.Indexed)
				return source.Clone(rect, format);

			int bits = Image.GetPixelFormatSize(format);
			Color[] palette = BuildPalette(source.Palette.Entries, 1 << bits);
			var result = new Bitmap(source.Width, source.Height, format);
			ColorPalette resultPalette = result.Palette;
			for (int i = 0; i < palette.Length && i < resultPalette.Entries.Length; i++)
				resultPalette.Entries[i] = palette[i];
			result.Palette = resultPalette;

			BitmapData src = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			BitmapData dst = result.LockBits(rect, ImageLockMode.WriteOnly, format);
			try
			{
				var srcRow = new int[source.Width];
				var dstRow = new byte[Math.Abs(dst.Stride)];
				int perByte = 8 / bits;
				for (int y = 0; y < source.Height; y++)
				{
					Marshal.Copy(src.Scan0 + y * src.Stride, srcRow, 0, srcRow.Length);
					Array.Clear(dstRow, 0, dstRow.Length);
					for (int x = 0; x < srcRow.Length; x++)
					{
						int index = Nearest(palette, Color.FromArgb(srcRow[x]));
						int shift = 8 - bits * (x % perByte + 1);
						dstRow[x / perByte] |= (byte)(index << shift);
					}
					Marshal.Copy(dstRow, 0, dst.Scan0 + y * dst.Stride, dstRow.Length);
				}
			}
			finally
			{
				source.UnlockBits(src);
				result.UnlockBits(dst);
			}
			return result;
		}

		/// <summary>
		/// The source palette when it has the wanted size, else an even ramp from its first to its
		/// last colour (black to white without one), so a 1bpp image widened to 4bpp gets grey levels.
		/// </summary>
		private static Color[] BuildPalette(Color[] entries, int count)
		{
			if (entries.Length == count)
				return entries;
			Color first = entries.Length > 0 ? entries[0] : Color.Black;
			Color last = entries.Length > 0 ? entries[entries.Length - 1] : Color.White;
			var palette = new Color[count];
			for (int i = 0; i < count; i++)
			{
				palette[i] = Color.FromArgb(
					first.R + (last.R - first.R) * i / (count - 1),
					first.G + (last.G - first.G) * i / (count - 1),
					first.B + (last.B - first.B) * i / (count - 1));
			}
			return palette;
		}

		private static int Nearest(Color[] palette, Color c)
		{
			int best = 0, bestDistance = int.MaxValue;
			for (int i = 0; i < palette.Length; i++)
			{
				int dr = palette[i].R - c.R, dg = palette[i].G - c.G, db = palette[i].B - c.B;
				int distance = dr * dr + dg * dg + db * db;
				if (distance < bestDistance)
				{
					best = i;
					bestDistance = distance;
				}
			}
			return best;
		}
	}
}
