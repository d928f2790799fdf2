using System;
using System.Drawing;
using System.Drawing.Imaging;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGen.Common;

namespace RallaRen
{
	public static class ImageCropping
	{
		public static Image Crop(Image image, Rectangle clip)
		{
			// An origin past the right or bottom edge falls back to 0 instead of giving an empty
			// crop.
			if (clip.X > image.Width)
				clip.X = 0;

			if (clip.Y > image.Height)
				clip.Y = 0;

			clip.X = Math.Max(0, clip.X);
			clip.Y = Math.Max(0, clip.Y);
			// Example: a 100-pixel-high image with Y 80 and height 50 gives a height of 20; a
			// negative height or width remains and makes Clone throw.
			clip.Height = Math.Min(clip.Height, image.Height - clip.Y);
			clip.Width = Math.Min(clip.Width, image.Width - clip.X);

			if (image is Bitmap)
				return CropImage(image as Bitmap, clip);

			// Anything that is not a Bitmap is treated as a Metafile; other Image types become
			// null here.
			SettingsScope ss = SettingsScope.Manager.GlobalSettings.ShallowClone();

			return CropImage(image as Metafile, clip, ss);
		}

		public static Image Crop(Image image, double left, double top, double right, double bottom)
		{
			// Coordinates are truncated, not rounded: left 1.9 and right 10.2 give X 1 and width
			// 8.
			return Crop(image, new Rectangle((int) left, (int) top, (int) (right - left), (int) (bottom - top)));
		}

		/// <summary>
		/// Crops an image to the given boundary.
		/// </summary>
		/// <param name="image">Image to crop as a bitmap</param>
		/// <param name="clip">The height and width of the rectangle described the size of the new image, the x and y value describe the top_left starting point of the rectangle</param>
		/// <returns>A Bitmap representation of the cropped image </returns>
		private static Image CropImage(Bitmap image, Rectangle clip)
		{
			// An empty or zero-sized clip returns the same instance instead of a copy.
			if (clip == Rectangle.Empty || clip.Height == 0 || clip.Width == 0)
				return image;

			return image.Clone(clip, image.PixelFormat);
		}

		/// <summary>
		/// Crops an image to the given boundary
		/// </summary>
		/// <param name="image">Image to crop as a metafile</param>
		/// <param name="clip">The height and width of the rectangle describes the size of the new image, the x and y valus describe the top left starting point of the rectangle</param>
		/// <returns>A Image representation of the cropped image</returns>
		[Obsolete]
		private static Image CropImage(Metafile image, Rectangle clip)
		{
			return CropImage(image, clip, null);
		}

		private static Image CropImage(Metafile image, Rectangle clip, SettingsScope ss)
		{
			// The metafile is first drawn at its full size as 32-bit raster and then cropped as a
			// bitmap, which needs a non-null SettingsScope.
			Bitmap origImage = ImageDrawing.Draw(image, image.Size, image.PixelFormat, ss.ImageInterpolationMode) as Bitmap;

			return CropImage(origImage, clip);
		}
	}
}
