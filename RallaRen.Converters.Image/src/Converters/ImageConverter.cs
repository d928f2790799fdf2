using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using RallaRen;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.FreeImage;

namespace RallaRen.Converters
{
    public static class ImageConverterInfo
    {
        public static readonly Type Type = typeof (ImageConverter);
    }

    /// <summary>
    /// Provides a converter that can take a variety of image types and convert to a fixed document.  The supported
    /// image types are:
    /// 
    /// jpeg, bmp, png, gif, tiff
    /// </summary>
    internal class ImageConverter : Converter
    {
        /// <summary>
        /// Reads the whole input, builds one page per image frame, then finishes the document with
        /// the request settings.
        /// </summary>
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            return ConvertToFixedDocumentImpl(inStm, rp, profile);
        }

        static Document ConvertToFixedDocumentImpl(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            // Null or empty input is reported as corrupted data before any decoding is tried.
            if (inStm == null || inStm.Length == 0)
            {
                throw new CorruptedDataException("Image Converter",
                                                 new Exception("Input stream is null or empty."));
            }

            // Read stream in a byte array
            var streamBytes = new byte[inStm.Length];
            // Assumes the stream is at its start and one Read call returns every byte.
            inStm.Read(streamBytes, 0, streamBytes.Length);
            
            // Load image data from byte[]
            var preview = LoadImageData(rp, profile, streamBytes);
            
            // Create Document
            var doc = AssemblePreview(rp, preview);
            
            // Do last stuff and return
            doc.FinishDocumentBuilder(rp.SettingsScope);
            
            return doc;
        }

        /// <summary>
        /// Decodes with the .NET imaging libraries first; on any failure the error is reported and
        /// the fallback library is tried on the same bytes.
        /// </summary>
        private static IEnumerable<ImagePreviewData> LoadImageData(RequestParameters rp, SourceDocumentProfile profile, byte[] imgBytes)
        {
            IEnumerable<ImagePreviewData> preview = null;
            try
            {
                // Load using Microsoft libraries
                using (var imgStm = new MemoryStream(imgBytes))
                {
                    preview = LoadFromStream(imgStm, rp, profile);
                }
            }
            catch (Exception exception)
            {
                // Report and try using FreeImage
                ErrorHandler.ReportError(new UnexpectedErrorException("LoadBitmap method", exception));
                Logger.Debug("Trying FreeImage load");
                try
                {
                    // Create an array of byte arrays for every individual image. 
                    preview = LoadWithFreeImage(rp, profile, imgBytes);
                }
                catch // We suffocate the exception with the new method, this will rethrow the original
                {
                    Logger.Debug("FreeImage load failed, throwing original exception...");
                    // If the fallback also fails, the first exception is rethrown so the caller
                    // sees the primary decoder's error; throwing it this way restarts its stack
                    // trace.
                    throw exception;       // The reason that we load with unmanaged code is because sometimes the .NET libs
                    // are not able to read BMP or TIF files correctly.
                }

                Logger.Debug("FreeImage load succeeded");
            }
            
            return preview;
        }

        private static Document AssemblePreview(RequestParameters rp, IEnumerable<ImagePreviewData> pageArray )
        {
            var previewAssembler = new PreviewAssembler(rp.InputFileName);
            previewAssembler.AddImages(pageArray);
            return previewAssembler.Document;
        }

        private static IEnumerable<ImagePreviewData> LoadWithFreeImage(RequestParameters rp, SourceDocumentProfile profile, byte[] imgBytes)
        {
            var data = new List<ImagePreviewData>();
            var imgs = ParseBytesUsingFreeImage(imgBytes);
            
            foreach (var bitmap in imgs)
            {
                var ex = InitializeExtractorFromBitmap(bitmap);
                var preview = ExtractData(rp, profile, ex);
                data.AddRange(preview);
            }
            
            return data;
        }

        private static IEnumerable<Bitmap> ParseBytesUsingFreeImage(byte[] imgBytes)
        {
            // Parse images and create a collection out of them
            var fip = new FreeImageProcessor();
            return fip.MakeBitmap(imgBytes);
        }

        private static IEnumerable<ImagePreviewData> ExtractData(RequestParameters rp, SourceDocumentProfile profile, IImageDataExtractor extractor)
        {
            return extractor.ExtractImageData(rp, profile);
        }

        static IEnumerable<ImagePreviewData> LoadFromStream(MemoryStream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            // Initialize a image data extractor
            IImageDataExtractor extractor = InitializeExtractorFromStream(inStm);
            // Return the preview data of the image
            return ExtractData(rp, profile, extractor);
        }

        private static IImageDataExtractor InitializeExtractorFromBitmap(Bitmap bmp)
        {
            return new SingleFrameDataExtractor(bmp);
        }

        private static IImageDataExtractor InitializeExtractorFromStream(MemoryStream inStm)
        {
            IImageDataExtractor extractor = null;
            // Try to find the decoder of using BitmapDecoder class
            BitmapDecoder decoder = null;

            try
            {
                // A decoder failure is only logged; the input then goes down the single-frame path
                // through GDI+.
                decoder = BitmapDecoder.Create(inStm, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            }
            catch (Exception)
            {
                Logger.Warn("Unable to create a bitmap decoder from current input stream.");
            }

            // Detected a multi page document, using a multi page converter
            if (decoder != null && decoder.Frames != null && decoder.Frames.Count > 1)
            {
                Logger.Debug("Detected multi-page image.");
                extractor = new MultiPageDataExtractor(decoder);
            }
            else
            // Single page document, using a single page image data extractor
            {
                Logger.Debug("Detected single page image.");
                // The stream is reread from its start by NormalizeDpi, so the decoder's earlier
                // reads do not matter here.
                extractor = new SingleFrameDataExtractor(NormalizeDpi(inStm).ToArray());
            }
            return extractor;
        }

        /// <summary>
        /// Resamples TIFFs whose horizontal and vertical DPI differ by 10% or more so both axes
        /// match the higher DPI; any other image comes back unchanged, rewound to its start.
        /// </summary>
        private static MemoryStream NormalizeDpi(MemoryStream str)
        {
            try
            {
                str.Seek(0, SeekOrigin.Begin);
                using (var img = Image.FromStream(str))
                {
                    if (!img.RawFormat.Guid.Equals(ImageFormat.Tiff.Guid))
                        return str;

                    // For example 200 by 100 DPI gives 200, so a 1000 by 500 pixel image becomes
                    // 1000 by 1000.
                    int dpi = (int)Math.Max(img.VerticalResolution, img.HorizontalResolution);
                    // A zero resolution on either axis skips resampling and avoids dividing by
                    // zero.
                    if (img.VerticalResolution * img.HorizontalResolution != 0)
                    {
                        bool bigRatio = ((img.VerticalResolution / img.HorizontalResolution) >= 1.1) ||
                                        ((img.HorizontalResolution / img.VerticalResolution) >= 1.1);

                        if (bigRatio)
                        {
                            int height = (int)(img.Height * dpi / img.VerticalResolution);
                            int width = (int)(img.Width * dpi / img.HorizontalResolution);
                            using (var bmap = new Bitmap(img, width, height))
                            {
                                bmap.SetResolution(dpi, dpi);
                                // The new stream is returned unrewound; its ToArray still yields
                                // all bytes.
                                var stm = new MemoryStream();
                                bmap.Save(stm, ImageFormat.Tiff);
                                stm.Flush();
                                return stm;
                            }
                        }
                    }

                    str.Seek(0, SeekOrigin.Begin);
                    return str;
                }
            }
            catch (Exception exc)
            {
                // Errors are reported and null is returned.
                ErrorHandler.ReportError(exc);
            }

            return null;
        }
    }
}
