using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using RallaRen.DocumentConversion;
using InterpolationMode = System.Drawing.Drawing2D.InterpolationMode;

namespace RallaRen
{
	internal static class ImageDrawing
	{
		/// <summary>
		/// Overloads the bitmap draw
		/// </summary>
		/// <param name="image">the image to draw</param>
		/// <param name="size">the size of the drawn image</param>
		/// <returns>image</returns>
		[Obsolete]
		public static Image Draw(Image image, Size size)
		{
			return DrawImage(image, size, image.PixelFormat, InputFormat.Unknown);
		}

		[Obsolete]
		public static Image Draw(Image image, Size size, InputFormat hostFormat)
		{
			return DrawImage(image, size, image.PixelFormat, hostFormat);
		}

		public static Image Draw(Image image, Size size, InterpolationMode im)
		{
			return DrawImage(image, size, image.PixelFormat, im);
		}

		[Obsolete]
		public static Image Draw(Image image, Size size, PixelFormat pixelFormat)
		{
			return DrawImage(image, size, pixelFormat, InputFormat.Custom);
		}

		public static Image Draw(Image image, Size size, PixelFormat pixelFormat, InterpolationMode im)
		{
			return DrawImage(image, size, pixelFormat, im);
		}

		[Obsolete]
		public static Image Draw(Image image, Size size, PixelFormat pixelFormat, InputFormat hostFormat)
		{
			return DrawImage(image, size, pixelFormat, hostFormat);
		}

		/// <summary>
		/// Draws the image specified in the form of Bitmap
		/// </summary>
		/// <param name="image">Image (Bitmap representation)</param>
		/// <param name="size">Size of the image</param>
		/// <param name="pixelFormat">the pixel format</param>
		/// <param name="im">interpolation mode</param>
		/// <returns>Bitmap representation</returns>
		private static unsafe Image DrawImage(Image image, Size size, PixelFormat pixelFormat,InterpolationMode im)
		{
			// Only 24- and 32-bit RGB formats are accepted; any other format, including every
			// indexed one, returns null, which callers must check for.
			if (!IsValidPixelFormat(pixelFormat))
				return null;
   
			// Negative sizes are made positive so the Bitmap constructor gets valid dimensions; a
			// zero width or height still makes it throw.
			if (size.Height < 0)
				size.Height = -size.Height;

			if (size.Width < 0)
				size.Width = -size.Width;

			Image drawImage = new Bitmap(size.Width, size.Height, pixelFormat);

			using (Graphics g = Graphics.FromImage(drawImage))
			{
				g.InterpolationMode = im;

				// Fill in white color for JPEGs
				if (drawImage.PixelFormat == PixelFormat.Format24bppRgb)
				{
					// A 24bpp target has no alpha channel, so unpainted areas would come out
					// black; clearing to white gives them a white background.
					g.Clear(Color.White);
				}
					// Workaround to keep the complete emf (including inner images) visible
				else if (image is Metafile)
				{
					// The clear alpha of 254 marks pixels the metafile never painted; the pass
					// below makes every pixel with alpha other than 255 fully transparent.
					g.Clear(Color.FromArgb(254, 255, 255, 255));
				}

				g.DrawImage(image, 0, 0, size.Width, size.Height);

				if (image is Metafile)
				{
					/*
					  Workaround for missing transparency in emf's.
					*/

					BitmapData bitmapdata = ((Bitmap) drawImage).LockBits(new Rectangle(new Point(0, 0), ((Bitmap) drawImage).Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					// The lock always asks for 32bpp ARGB, so the bytes per pixel are taken from
					// that format and the offset x + 3 is always the alpha byte.
					int pixelSize = (Image.GetPixelFormatSize(PixelFormat.Format32bppArgb)/8);
					int height = bitmapdata.Height;
					int width = bitmapdata.Width*pixelSize;
					byte* pPixel = (byte*) (void*) bitmapdata.Scan0;

					for (int y = 0; y < ((Bitmap) drawImage).Height; y++)
					{
						// Stride is used per row because rows may be padded past width * 4 bytes.
						byte* scanline = pPixel + (y*bitmapdata.Stride);
						for (int x = 0; x < width; x += pixelSize)
						{
							if (scanline[x + 3] != 255)
								scanline[x + 3] = 0;
						}
					}
					((Bitmap) drawImage).UnlockBits(bitmapdata);
				}

				// The size was made positive above, so this and the next check never fire here.
				if (size.Height < 0)
					image.RotateFlip(RotateFlipType.RotateNoneFlipX);

				if (size.Width < 0)
					image.RotateFlip(RotateFlipType.Rotate180FlipX);
			}

			return drawImage;
		}

		/// <summary>
		/// Draws the image specified in the form of Bitmap
		/// </summary>
		/// <param name="image">Image (Bitmap representation)</param>
		/// <param name="size">Size of the image</param>
		/// <param name="pixelFormat">the pixel format</param>
		/// <param name="hostFormat">input format of parent image</param>
		/// <returns>Bitmap representation</returns>
		[Obsolete("Use Image DrawImage(Image image, Size size, PixelFormat pixelFormat, InterpolationMode im) instead")]
		private static Image DrawImage(Image image, Size size, PixelFormat pixelFormat, InputFormat hostFormat)
		{
			if (!IsValidPixelFormat(pixelFormat))
				return null;

			Image drawImage = new Bitmap(size.Width, size.Height, pixelFormat);
			using (Graphics g = Graphics.FromImage(drawImage))
			{
				// The interpolation mode comes from the configuration for the host input format,
				// not from the caller.
				g.InterpolationMode = Settings.Default.Configuration.Get(hostFormat).InterpolationMode;

				// Fill in white color for JPEGs
				if (drawImage.PixelFormat == PixelFormat.Format24bppRgb)
					g.FillRectangle(new SolidBrush(Color.White), 0, 0, size.Width, size.Height);

				g.DrawImage(image, 0, 0, size.Width, size.Height);
			}
			return drawImage;
		}

		private static bool IsValidPixelFormat(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
					//don't allow indexed pixel formats
				case PixelFormat.Format24bppRgb:
				case PixelFormat.Format32bppRgb:
				case PixelFormat.Format32bppPArgb:
				case PixelFormat.Format32bppArgb:
					return true;
				default:
					return false;
			}
		}
	}
}
