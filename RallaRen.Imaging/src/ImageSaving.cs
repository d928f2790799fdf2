/*
 * Writes an image to a stream as PNG, or as JPEG at quality 40, chosen by its pixel format. Save
 * picks the encoding and passes JPEG output to SaveJpeg, which looks up the JPEG encoder. A null
 * image writes nothing, and exceptions are reported to ErrorHandler rather than thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RallaRen.PreviewGen.Common;

namespace RallaRen
{
	public static class ImageSaving
	{
		public static void Save(Image image, Stream outStm)
		{
			if (image == null)
				return;

			try
			{
				switch (image.PixelFormat)
				{
					// 32bpp formats and 1- or 4-bit indexed images are written as PNG.
					case PixelFormat.Format32bppRgb:
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format32bppArgb:

						image.Save(outStm, ImageFormat.Png);
						break;
					// The palette test masks Flags with 1 << 1, the bit value 2.
					case PixelFormat.Format8bppIndexed:

						// Palettes flagged with GrayscaleValues stay lossless PNG.
						if ((image.Palette.Flags & (1 << (int) ColorPaletteFlag.GrayscaleValues)) != 0)
							image.Save(outStm, ImageFormat.Png);
						else
							SaveJpeg(image, outStm);
						break;
					// Every other format, 24bpp RGB included, becomes JPEG.
					default:

						SaveJpeg(image, outStm);
						break;
				}
			}
			catch (Exception e)
			{
				ErrorHandler.ReportError(e);
			} // Normally an error should never occur here ..
		}

		private static void SaveJpeg(Image image, Stream outStm)
		{
			ImageCodecInfo myImageCodecInfo = null;
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

			foreach (ImageCodecInfo icodec in encoders)
			{
				if (icodec.FormatID == ImageFormat.Jpeg.Guid)
				{
					myImageCodecInfo = icodec;
					break;
				}
			}

			// With no JPEG encoder found, the plain JPEG save runs without the quality setting.
			if (myImageCodecInfo == null)
			{
				image.Save(outStm, ImageFormat.Jpeg);
				return;
			}

			using (EncoderParameters myEncoderParameters = new EncoderParameters(1))
			using (EncoderParameter myEncoderParameter = new EncoderParameter(Encoder.Quality, 40L))
			{
				myEncoderParameters.Param[0] = myEncoderParameter;
				image.Save(outStm, myImageCodecInfo, myEncoderParameters);
			}
		}
	}
}
