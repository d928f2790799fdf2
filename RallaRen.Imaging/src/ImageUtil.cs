using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGen.Common;

namespace RallaRen
{
	public static class ImageUtil
	{
		public static readonly ImageFormat DefaultImageFormat = ImageFormat.Png;
		public static readonly PixelFormat DefaultPixelFormat = PixelFormat.Format24bppRgb;

		public static Size Scale(Size size, double scale)
		{
			if (scale >= 1d)
				return new Size(size.Width, size.Height);

			// Example: 333x100 at 0.5 gives 166x50, since truncation drops the fraction; very
			// small factors can give a size of zero.
			return new Size((int) (size.Width*scale), (int) (size.Height*scale));
		}

		/// <summary>
		/// Applies a transparency for a given color to an image(type: Bitmap).
		/// </summary>
		/// <param name="image">the image to apply the transparency</param>
		/// <param name="transparencyColor">the color that should be transparent</param>
		public static void ApplyTransparency(ref Bitmap image, Color transparencyColor)
		{
			// Color.Transparent as the key means no colour keying is done.
			if (transparencyColor == Color.Transparent)
				return;

			// This is a distance in RGB space and is compared as its square: with 23, a pixel
			// within 529 of the key colour becomes transparent, for example 13 off in each channel
			// (507).
			const int StdDistanceForTransparency = 23; //stdDistanceForTransparency * stdDistanceForTransparency
			try
			{
				// The ref image is replaced with a 32bpp ARGB copy; the caller's original bitmap
				// is not disposed here.
				image = image.Clone(new Rectangle(0, 0, image.Width, image.Height),
				PixelFormat.Format32bppArgb);

				if (image.PixelFormat != PixelFormat.Format32bppArgb)
				{
					Logger.Warn("Could not convert image to 32bpp. Using fallback method.");
					var convertedImage = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
					using (Graphics g = Graphics.FromImage(convertedImage))
					{
						g.DrawImage(image, 0, 0, image.Width, image.Height); //converts
					}
					image = convertedImage;
				}

				BitmapData bmpData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				int stride = bmpData.Stride;
				// The buffer uses the stride, so the padding bytes are copied as well and the
				// offsets below hold.
				byte[] pixelvalues = new byte[image.Height * stride];

				Marshal.Copy(bmpData.Scan0, pixelvalues, 0, pixelvalues.Length);
				image.UnlockBits(bmpData);

				for (int y = 0; y < image.Height; y++)
				{
					for (int x = 0; x < image.Width; x++)
					{
						// A locked 32bpp ARGB bitmap stores bytes as B, G, R, A, so +3 is alpha
						// and +0 is blue.
						int oldAlpha = pixelvalues[(y * stride) + (4 * x) + 3];
						int oldRed = pixelvalues[(y * stride) + (4 * x) + 2];
						int oldGreen = pixelvalues[(y * stride) + (4 * x) + 1];
						int oldBlue = pixelvalues[(y * stride) + (4 * x) + 0];

						var nDist =
							(oldRed - transparencyColor.R) * (oldRed - transparencyColor.R) +
							(oldGreen - transparencyColor.G) * (oldGreen - transparencyColor.G) +
							(oldBlue - transparencyColor.B) * (oldBlue - transparencyColor.B);

						// Only alpha is cleared; the colour bytes stay as they were.
						if (nDist <= StdDistanceForTransparency * StdDistanceForTransparency)
							pixelvalues[(y * stride) + (4 * x) + 3] = 0;
					}
				}

				bmpData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
				Marshal.Copy(pixelvalues, 0, bmpData.Scan0, pixelvalues.Length);
				image.UnlockBits(bmpData);
			}
			catch (Exception e)
			{
				// On failure the error is reported and image may already point to the converted
				// copy with no colour keying done.
				ErrorHandler.ReportError(e);
			}
		}

		/// <summary>
		/// Applies a transparency for a given color to an image(type: Bitmap).
		/// </summary>
		/// <param name="stm">the image(type: Stream) to apply the transparency</param>
		/// <param name="transparencyColor">the color that should be transparent</param>
		/// <returns>bitmap</returns>
		public static Bitmap ApplyTransparency(Stream stm, Color transparencyColor)
		{
			Bitmap bitmapImage = null;

			try
			{
				// A stream that decodes to a metafile yields null, the same as a read failure.
				bitmapImage = Image.FromStream(stm) as Bitmap;
			}
			catch (Exception e)
			{
				Logger.Warn("Error while applying transparency to image: " + e.Message);
			}

			if (bitmapImage == null)
				return null; // Sollte danach geprüft werden

			ApplyTransparency(ref bitmapImage, transparencyColor);
			return bitmapImage;
		}

		/// <summary>
		/// Calculates the optimal image size limit.
		/// </summary>
		/// <param name="image">the image</param>
		/// <param name="pixelFormat">the image's pixel format</param>
		/// <param name="ss">the settings to use</param>
		/// <returns>optimal maximum size of the edge in pixels (Width or Heigth)</returns>
		public static int GetOptimalLimit(Image image, PixelFormat pixelFormat, SettingsScope ss)
		{
			// 500 is kept only when no branch below assigns a limit.
			int nLimit = 500;

			int nImgPixelSize = Math.Max(image.Width, image.Height);

			// Calculation for optimal image scaling
			bool isIndexedImage = pixelFormat == PixelFormat.Format1bppIndexed
				 || pixelFormat == PixelFormat.Format8bppIndexed;
			bool is24BPPImage = (pixelFormat == PixelFormat.Format24bppRgb || pixelFormat == PixelFormat.Format32bppRgb);

			switch (ss.ImageDownSamplingMode)
			{
				case ImageDownsamplingMode.Relative:
					if (isIndexedImage)
					{
						// Example: an indexed image with a 1500-pixel long edge gets a limit of
						// 750, while one at 900 keeps 900.
						nLimit = nImgPixelSize < 1000 ? nImgPixelSize : nImgPixelSize / 2;
					}
					else if (is24BPPImage)
					{
						nLimit = 800;

						// Between 1000 and 1250 the limit is 80% (1100 gives 880); the 1250 to
						// 1999 range falls back to 800.
						if (nImgPixelSize > 1000 && nImgPixelSize < 1250)
							nLimit = (int) (nImgPixelSize * 0.8);
						else if (nImgPixelSize >= 2000)
							nLimit = 1000;
					}
					else
					{
						// Example: a long edge of 1600 gives 800; a long edge of 1000 or less
						// keeps the limit of 500.
						if (nImgPixelSize > 1000 && nImgPixelSize < 2000)
							nLimit = nImgPixelSize / 2;
						else if (nImgPixelSize >= 2000)
							nLimit = 1000;
					}
					break;

				case ImageDownsamplingMode.Absolute:
					if (isIndexedImage)
					{
						nLimit = nImgPixelSize < 2000 ? nImgPixelSize : nImgPixelSize / 2;
					}
					else
					{
						nLimit = 1000;
					}
					break;

				case ImageDownsamplingMode.AlwaysScale:
				default:
					if (isIndexedImage)
					{
						// This halves the width, not the longer edge, so a tall indexed image can
						// still come out smaller than expected.
						nLimit = image.Width / 2;
					}
					break;
			}

			return nLimit;
		}

		/// <summary>
		/// Calculates the optimal image size limit.
		/// </summary>
		/// <param name="image">the image</param>
		/// <param name="pixelFormat">the image's pixel format</param>
		/// <returns>optimal maximum size of the edge in pixels (Width or Heigth)</returns>
		[Obsolete]
		public static int GetOptimalLimit(Image image, PixelFormat pixelFormat, InputFormat hostInputFormat)
		{
			int nLimit = 500;

			int nImgPixelSize = Math.Max(image.Width, image.Height);

			// Calculation for optimal image scaling
			bool isIndexedImage = pixelFormat == PixelFormat.Format1bppIndexed
				 || pixelFormat == PixelFormat.Format8bppIndexed;
			// Unlike the overload that takes a SettingsScope, 32bpp RGB here counts as "other",
			// not as 24bpp.
			bool is24BPPImage = pixelFormat == PixelFormat.Format24bppRgb;

			var ss = Settings.Default.Configuration.Get(hostInputFormat);

			switch (ss.ImageDownSamplingMode)
			{
				case ImageDownsamplingMode.Relative:
					if (isIndexedImage)
					{
						nLimit = nImgPixelSize < 1000 ? nImgPixelSize : nImgPixelSize / 2;
					}
					else if (is24BPPImage)
					{
						nLimit = 800;

						if (nImgPixelSize > 1000 && nImgPixelSize < 1250)
							nLimit = (int) (nImgPixelSize * 0.8);
						else if (nImgPixelSize >= 2000)
							nLimit = 1000;
					}
					else
					{
						if (nImgPixelSize > 1000 && nImgPixelSize < 2000)
							nLimit = nImgPixelSize / 2;
						else if (nImgPixelSize >= 2000)
							nLimit = 1000;
					}
					break;

				case ImageDownsamplingMode.Absolute:

					if (isIndexedImage)
					{
						nLimit = nImgPixelSize < 2000 ? nImgPixelSize : nImgPixelSize / 2;
					}
					else
					{
						nLimit = 1000;
					}
					break;

				case ImageDownsamplingMode.AlwaysScale:
				default:
					if (isIndexedImage)
					{
						nLimit = image.Width / 2;
					}
					break;
			}

			return nLimit;
		}

		/// <summary>
		/// Calculates the new size of the image.
		/// </summary>
		/// <param name="image">the image</param>
		/// <param name="pixelFormat">the image's pixel format</param>
		/// <param name="ss">the settings to use</param>
		/// <returns>the new image size</returns>
		public static Size GetNewImageSize(Image image, PixelFormat pixelFormat, SettingsScope ss)
		{
			Size imageSize = new Size(image.Width, image.Height);

			// The limit caps the longer edge; the shorter edge is scaled in proportion.
			int nNewLimit = GetOptimalLimit(image, pixelFormat, ss);

			int nImgPixelSize = Math.Max(image.Height, image.Width);

			if (nImgPixelSize > nNewLimit)
			{
				// A square image takes the second branch and ends up limit x limit.
				if (image.Height < image.Width)
				{
					// Example: 2000x1000 with a limit of 1000 gives 1000x500; integer division
					// rounds down, and Max keeps thin images at least 1 pixel.
					imageSize.Height = Math.Max(1, image.Height * nNewLimit / nImgPixelSize);
					imageSize.Width = nNewLimit;
				}
				else
				{
					imageSize.Width = Math.Max(1, image.Width * nNewLimit / nImgPixelSize);
					imageSize.Height = nNewLimit;
				}
			}

			return imageSize;
		}

		/// <summary>
		/// Calculates the new size of the image.
		/// </summary>
		/// <param name="image">the image</param>
		/// <param name="pixelFormat">the image's pixel format</param>
		/// <param name="hostInputFormat">the input format of the parent image</param>
		/// <returns>the new image size</returns>
		[Obsolete]
		public static Size GetNewImageSize(Image image, PixelFormat pixelFormat, InputFormat hostInputFormat)
		{
			Size imageSize = new Size(image.Width, image.Height);

			int nNewLimit = GetOptimalLimit(image, pixelFormat, hostInputFormat);

			int nImgPixelSize = Math.Max(image.Height, image.Width);

			if (nImgPixelSize > nNewLimit)
			{
				if (image.Height < image.Width)
				{
					imageSize.Height = Math.Max(1, image.Height * nNewLimit / nImgPixelSize);
					imageSize.Width = nNewLimit;
				}
				else
				{
					imageSize.Width = Math.Max(1, image.Width * nNewLimit / nImgPixelSize);
					imageSize.Height = nNewLimit;
				}
			}

			return imageSize;
		}

	}
}
