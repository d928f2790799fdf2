/*
 * Holds one image and its encoded bytes for embedding in a page, and on request yields a single
 * preview entry with the image's size and OCR XML. When built from bytes, PNG, JPEG and GIF data
 * are kept as given and any other format is re-saved as PNG. When built from an Image, the bytes
 * are always PNG. ExtractImageData disposes the held image, so call it once per instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.OcrEngine;

namespace RallaRen
{
    // Represent a non-multi page bitmap
    internal class SingleFrameDataExtractor : IImageDataExtractor
    {
        public SingleFrameDataExtractor(byte[] bytes)
        {
            try
            {
                m_bytes = bytes;
                // The stream stays open because GDI+ needs it for as long as the Image lives.
                m_image = Image.FromStream(new MemoryStream(m_bytes));
                // For BMP or TIFF input the stored bytes become PNG, while m_image keeps the
                // original decode, so the width and height do not change.
                if (m_image.RawFormat.Guid != ImageFormat.Png.Guid &&
                    m_image.RawFormat.Guid != ImageFormat.Jpeg.Guid &&
                    m_image.RawFormat.Guid != ImageFormat.Gif.Guid)
                {
                    // Need to convert image in-memory to png
                    MemoryStream convStm = new MemoryStream();
                    m_image.Save(convStm, ImageFormat.Png);
                    m_bytes = convStm.ToArray();
                }
            }
            catch (Exception e)
            {
                throw new CorruptedDataException("Image converter constructor (from stream)", e);
            }
        }

        /// <summary>
        /// Takes ownership of the image: ExtractImageData disposes it, so the caller must not use
        /// it afterwards.
        /// </summary>
        public SingleFrameDataExtractor(Image image)
        {
            try
            {
                m_image = image;
                var convStm = new MemoryStream();
                // Always convert to PNG
                var savedFormat = ImageFormat.Png;
                image.Save(convStm , savedFormat);
                m_bytes = convStm.ToArray();
            }
            catch (Exception e)
            {
                throw new CorruptedDataException("Image converter constructor (from image)", e);
            }
        }
        
        public IEnumerable<ImagePreviewData> ExtractImageData(RequestParameters rp, SourceDocumentProfile profile)
        {
            var result = new List<ImagePreviewData>();
            
            // Create OCR for the whole image
            int w = m_image.Width;
            int h = m_image.Height;
            // Image.FromStream yields a Bitmap for raster data. Anything else makes the cast null,
            // and OCR is skipped.
            string ocr = DoOcr(m_image as Bitmap, profile, rp.SettingsScope);
            ImagePreviewData temp = new ImagePreviewData(w, h, m_bytes, ocr);
            result.Add(temp);

            // Dispose image
            if (m_image != null)
            {
                m_image.Dispose();
            }

            return result;
        }

        private string DoOcr(Bitmap _image, SourceDocumentProfile profile, SettingsScope ss)
        {
            string ocr = string.Empty;
            if (AllowOcr(_image, ss))
            {
                try
                {
                    // IsOCRed is set before the attempt, so it stays true even when OCR then
                    // fails.
                    if (profile != null) profile.IsOCRed = true;
                    ocr = new StreamReader(OCRExtractor.ExtractOCR(_image, "0", ss, null)).ReadToEnd();
                }
                catch (Exception e)
                {
                    Logger.Debug($"Exception caught in DoOcr: {e}");
                    // A failure either aborts the conversion, keeping only the message, or is
                    // logged and leaves the page with no OCR text.
                    if (ss.AbortOnImageOcrFailure)
                    {
                        throw new OcrFailedException(e.Message);
                    }
                    else
                    {
                        Logger.Warn("Failed to get OCR text from current image: " + e.Message);
                        return string.Empty;
                    }
                }
            }
            return ocr;
        }

        private bool AllowOcr(Bitmap image, SettingsScope ss)
        {
            if (image == null)
            {
                return false;
            }

            if (!ss.DoImageOCR)
            {
                return false;
            }

            return true;
        }


#region data members
        
        byte[] m_bytes;
        Image m_image;
        
#endregion        
    }
}
