using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGen.Common;

namespace RallaRen
{
	public static class ImageResizing
	{
		/// <summary>
		/// Resize an image to the new size.
		/// </summary>
		/// <param name="image">The image to resize.</param>
		/// <param name="newSize">The new size.</param>
		/// <returns>A resized image.</returns>
		/// <remarks>
		/// If the size of the image is equal to the new size, the complete image is returned.
		/// </remarks>
		public static Image Resize(Image image, Size newSize)
		{
			Stopwatch sw = Stopwatch.StartNew();
			Image resizedImage;

			// Metafiles are always redrawn, even at the same size, because the caller needs raster
			// output.
			if (image is Metafile)
				resizedImage = ResizeImage(image as Metafile, newSize);
			else if (newSize.Width == 0 || newSize.Height == 0 || image.Size == newSize)
				resizedImage = image;
			else
				resizedImage = ResizeBitmapNewMethod(image as Bitmap, newSize);
			Logger.Debug(string.Format("Resize of image from {0} to {1} took {2:c}.", image.Size, newSize, sw.Elapsed));
			return resizedImage;
		}

		// High Performance resize function
		private static Image ResizeBitmapNewMethod(Bitmap image, Size size)
		{
			Bitmap resizedImage = null;

			if (size.Height < 0)
			{
				size.Height = -size.Height;
				// The source bitmap is flipped in place, so the caller's image is changed as well.
				image.RotateFlip(RotateFlipType.RotateNoneFlipX);
			}

			if (size.Width < 0)
			{
				size.Width = -size.Width;
				image.RotateFlip(RotateFlipType.Rotate180FlipX);
			}

			// The Bitmap(image, size) constructor rescales the image, but the result is 32bpp
			// ARGB; the steps below turn it back into the source pixel format.
			var bmp = new Bitmap(image, size);
			try
			{
				if ((image.PixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed)
					bmp.Palette = image.Palette;

				// 24BPP pixel format doesn't work for indexed images
				// Workaround: Use default clone method if the image is 24BPP
				if (image.PixelFormat == PixelFormat.Format24bppRgb)
				{
					resizedImage = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), image.PixelFormat);
				}
				else if (image.PixelFormat == PixelFormat.Format1bppIndexed && image.Width < 2000
							&& image.Height < 2000)
				{
					// Small 1bpp images are widened to 4bpp so the scaled result can keep
					// intermediate grey levels.
					resizedImage = BitmapConverter.Convert(bmp, PixelFormat.Format4bppIndexed);
				}
				else
				{
					resizedImage = BitmapConverter.Convert(bmp, image.PixelFormat);
				}
				return resizedImage;
			}
			finally
			{
				// bmp is disposed only when it is not the returned result.
				if (null != bmp && bmp != resizedImage)
					bmp.Dispose();
			}
		}

		private static Image ResizeImage(Metafile image, Size size)
		{
			var ss = SettingsScope.Manager.GlobalSettings.ShallowClone();

			return ImageDrawing.Draw(image, size, PixelFormat.Format32bppArgb, ss.ImageInterpolationMode);
		}
	}
}
