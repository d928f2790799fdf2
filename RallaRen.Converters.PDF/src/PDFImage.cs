/*
 * Turns a PDF image XObject stream into a System.Drawing Bitmap. The constructor reads the stream
 * dictionary, which gives the mask flag, any SMask or Mask sub-image, the length, colour space,
 * bits per component, BlackIs1, Decode and dimensions. It then decompresses the bytes, and
 * ParseBitmap decodes the pixels, applies the decode mapping, converts the colour to RGB and
 * merges mask alpha. Pixel data lives in one of three forms: a Bitmap in m_theBitmap, 32-bit
 * pixels in m_imagePixels, or palette indices in m_imagePixelRef with colours in m_imagePalette.
 * The Ensure and Load helpers convert between these forms on demand. The first GetBitmap call
 * picks an output pixel format, packs the current form into a new bitmap and, for image masks,
 * recolours the palette; later calls return that cached bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RallaRen.FreeImage;

namespace RallaRen
{
    /// <summary>
    /// Holds one decoded image and, optionally, its SMask or Mask image. Each of those is itself a
    /// PDFImage built with no graphic state. The output is produced by GetBitmap and cached.
    /// </summary>
    internal class PDFImage : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Default applies no remapping. Reversed means every component range is [1 0], which is a
        /// plain inversion. Custom means m_decodeArray holds min/max pairs that are applied
        /// linearly.
        /// </summary>
        private enum DecodeType
        {
            Default = 0,
            Reversed,
            Custom
        }

        // GDI+ pixel format of CMYK images, not exposed by System.Drawing.Imaging.PixelFormat
        private const PixelFormat Format32bppCmyk = (PixelFormat)8207;

        /// <summary>
        /// The width and height can be replaced by the hard mask's size in the constructor, and
        /// ApplyMask can enlarge them by tiling.
        /// </summary>
        private int m_width;
        private int m_height;
        /// <summary>
        /// Set when the graphic state has a stroke colour. In that case single-component DeviceN
        /// tinting scales by CA instead of ca.
        /// </summary>
        private bool m_hasStrokingColor = false;
        /// <summary>
        /// The colour painted by an image mask's opaque samples. It defaults to black and is
        /// replaced by the graphic state's current colour when that colour is not Color.Empty.
        /// </summary>
        private Color m_currentColor = Color.FromArgb(0x0, 0x0, 0x0);

        /// <summary>
        /// Stays DeviceRGB for Jpeg2000Image streams, because the constructor does not read
        /// ColorSpace for them.
        /// </summary>
        private PDFColorSpace m_colorSpace = new PDFColorSpace(ColorSpaceValue.DeviceRGB);
        /// <summary>
        /// Only 1, 4 or 8 pass the constructor check for streams that are not Jpeg2000Image. The
        /// value also sets the palette size to 2^bpc in EnsureBitmapPalette.
        /// </summary>
        private int m_bitsPerComponent = 8;
        private byte[] m_imageBytes;

        /// <summary>
        /// Rows of pixels indexed [row][column]. Before NormalizeColorSpace runs on CMYK data, the
        /// R, G, B and A fields carry C, M, Y and K.
        /// </summary>
        private Pixel32[][] m_imagePixels = null;
        /// <summary>
        /// Palette for the index form. It is built from the colour space by EnsureBitmapPalette and
        /// can be edited by NormalizeDecoding.
        /// </summary>
        private Color[] m_imagePalette = null;
        /// <summary>
        /// Palette indices indexed [row][column]. They hold raw sample values, so for bpc 4 they
        /// are in 0..15.
        /// </summary>
        private byte[][] m_imagePixelRef = null;

        private DecodeType m_decodeType = DecodeType.Default;
        /// <summary>
        /// Holds the Decode min/max pairs only when m_decodeType is Custom. For identity or fully
        /// reversed arrays it is set to null.
        /// </summary>
        private double[] m_decodeArray = null;
        /// <summary>
        /// Read from DecodeParms, and only for TiffImage-encoded streams. It toggles the decode
        /// type in SetDecodeArray.
        /// </summary>
        private bool m_blackIs1 = false;

        private bool m_isImageMask = false;
        private PDFImage m_imageMask;
        private PDFImage m_imageSoftMask;

        /// <summary>
        /// The encoding reported by the decompressor. Undefined means the bytes are raw samples
        /// that ImageDataFromRawEncoding unpacks itself.
        /// </summary>
        private PDFStreamEncoding m_imageEncoding;
        /// <summary>
        /// During parsing this is the natively decoded image. After GetBitmap it is the output.
        /// LoadImagePixelsFromBitmap sets it to null once the pixels have been copied into arrays.
        /// </summary>
        private Bitmap m_theBitmap;
        /// <summary>
        /// Chosen by ComputeOutputParameters. MakeBitmap may downgrade it to 24bpp when no index
        /// form exists.
        /// </summary>
        private PixelFormat m_outputPixelFormat;

        /// <summary>
        /// Makes GetBitmap build its output only once. This matters because MakeBitmap frees the
        /// intermediate arrays it reads.
        /// </summary>
        private bool m_outputCreated = false;
        #endregion

        #region Public Properties
        public int Width { get { return m_width; } }
        public int Height { get { return m_height; } }
        #endregion

        #region Public Methods
        /// <summary>
        /// ComputeOutputParameters must run before MakeBitmap, because MakeBitmap reads
        /// m_outputPixelFormat. MakeBitmap keeps any bitmap that is still present, such as a native
        /// TiffImage result. The returned bitmap stays owned by this instance and is released in
        /// Dispose.
        /// </summary>
        public Bitmap GetBitmap()
        {
            if (m_outputCreated == false)
            {
                ComputeOutputParameters();
                MakeBitmap();
                if (m_isImageMask)
                    PostprocessImageMask();
                m_outputCreated = true;
            }
            return m_theBitmap;
        }
        /// <summary>
        /// Recolours a 1bpp image mask. The index whose palette entry is opaque black gets the
        /// current colour, and the other index becomes transparent. Example: with the default
        /// [black, white] palette, entry 1 is white, so index 0 (bit 0) is painted and index 1 is
        /// transparent. After a Reversed swap the palette is [white, black], so index 1 is painted
        /// instead.
        /// </summary>
        private void PostprocessImageMask()
        {
            // The mask must have ended up as 1bpp indexed. Any other format raises an exception
            // here rather than being recoloured.
            if (m_theBitmap.PixelFormat != PixelFormat.Format1bppIndexed)
                throw new InvalidDataException("Invalid PixelFormat for ImageMask image");

            // Bitmap.Palette returns a copy, so the edited entries only take effect when the
            // palette is assigned back afterwards.
            ColorPalette palette = m_theBitmap.Palette;
            if ((palette.Entries[1].A == 255) && (palette.Entries[1].R == 0) &&
                (palette.Entries[1].G == 0) && (palette.Entries[1].B == 0))
            {
                palette.Entries[0] = Color.Transparent;
                palette.Entries[1] = m_currentColor;
            }
            else
            {
                palette.Entries[0] = m_currentColor;
                palette.Entries[1] = Color.Transparent;
            }
            m_theBitmap.Palette = palette;
        }
        #endregion

        #region Constructors
        #region Constructor for image XObjects
        /// <summary>
        /// The order of steps matters. Masks are parsed first, so their sizes are known when the
        /// dimension check runs. Colour space and bits per component are read before
        /// SetDecodeArray, because the expected Decode length depends on the component count.
        /// BlackIs1 is also read before SetDecodeArray, because it toggles the decode type there.
        /// </summary>
        public PDFImage(StreamObject imageStream, PDFDocument doc, PDFResources pageResources, GraphicState graphicState)
        {
            // Color.Empty marks "no colour from the graphic state", so m_currentColor keeps its
            // black default.
            Color pdfColor = Color.Empty;
            GraphicStateParameters graphicGtateParameters = new GraphicStateParameters();

            // ParseImageMasks passes a null graphic state for mask images. They therefore keep
            // black and default graphic state parameters.
            if (graphicState != null)
            {
                m_hasStrokingColor = graphicState.CurrentStrokeColor != null;
                pdfColor = graphicState.CurrentColor.Color;
                if (graphicState.GraphicStateParameters != null)
                    graphicGtateParameters = graphicState.GraphicStateParameters;
            }
            m_isImageMask = ImageIsMask(imageStream);
            ParseImageMasks(imageStream, doc, pageResources);
            if (pdfColor != Color.Empty)
                m_currentColor = pdfColor;

            // The stream Length may be a direct number or a reference resolved through doc. When
            // it is absent, 0 is passed to the decompressor.
            int imageStreamLength = 0;
            PDFObject streamLength = imageStream.StreamDictionary.GetValue("Length");
            if (streamLength != null)
            {
                if (streamLength.ObjType == PDFObject.ObjectType.Numeric)
                    imageStreamLength = (int)((NumericObject)imageStream.StreamDictionary.GetValue("Length")).Val;
                else
                    imageStreamLength = (int)((NumericObject)doc.GetPdfObject(streamLength)).Val;
            }

            // Also reports which encoding produced the bytes. That value selects native or raw
            // decoding in ParseBitmap. A null result is treated as corrupted data.
            m_imageBytes = PDFDecompressor.DecompressObject(imageStream, imageStreamLength, doc, out m_imageEncoding, true);
            if (m_imageBytes == null)
                throw new CorruptedDataException("Image stream", null);

            // Jpeg2000Image data is decoded natively with its own colour information. ColorSpace
            // and BitsPerComponent are therefore skipped, and the defaults (DeviceRGB, 8) remain.
            if (m_imageEncoding != PDFStreamEncoding.Jpeg2000Image)
            {
                // The full key is tried first, then the abbreviated inline-image key.
                PDFObject colorSpaceObj = imageStream.StreamDictionary.GetValue("ColorSpace");
                if (colorSpaceObj == null)
                    colorSpaceObj = imageStream.StreamDictionary.GetValue("CS");

                m_colorSpace = new PDFColorSpace(colorSpaceObj, doc, pageResources);

                // A missing or non-numeric BitsPerComponent falls back to BPC. If neither is
                // numeric, the default 8 stays.
                PDFObject bpcObj = imageStream.StreamDictionary.GetValue("BitsPerComponent");
                if ((bpcObj != null) && (bpcObj.ObjType == PDFObject.ObjectType.Numeric))
                    m_bitsPerComponent = (int)((NumericObject)bpcObj).Val;
                else
                {
                    bpcObj = imageStream.StreamDictionary.GetValue("BPC");
                    if ((bpcObj != null) && (bpcObj.ObjType == PDFObject.ObjectType.Numeric))
                        m_bitsPerComponent = (int)((NumericObject)bpcObj).Val;
                }

                // Example: a stream declaring 2 or 16 bits per component is rejected here before
                // any decoding.
                if (m_bitsPerComponent != 1 && m_bitsPerComponent != 4 && m_bitsPerComponent != 8)
                    throw new NotSupportedException(string.Format("Unsupported value for Image BitsPerComponent: {0}", m_bitsPerComponent));
            }

            if (m_imageEncoding == PDFStreamEncoding.TiffImage)
            {
                // DecodeParms may be one dictionary, or an array with one entry per filter. Both
                // shapes are searched for BlackIs1.
                PDFObject decodeParmsObj = imageStream.StreamDictionary.GetValue("DecodeParms");
                if (decodeParmsObj == null)
                    decodeParmsObj = imageStream.StreamDictionary.GetValue("DP");
                if (decodeParmsObj != null)
                {
                    if (decodeParmsObj.ObjType == PDFObject.ObjectType.Dictionary)
                    {
                        DictionaryObject decodeParmsDict = (DictionaryObject)decodeParmsObj;
                        PDFObject blackIs1Obj = decodeParmsDict.GetValue("BlackIs1");
                        if (blackIs1Obj != null && blackIs1Obj.ObjType == PDFObject.ObjectType.Ident)
                        {
                            // BlackIs1 is stored as an identifier and compared case-insensitively
                            // with "True".
                            if (string.Compare(((IdentObject)blackIs1Obj).value, Boolean.TrueString, true) == 0)
                                m_blackIs1 = true;
                        }
                    }
                    else if (decodeParmsObj.ObjType == PDFObject.ObjectType.Array)
                    {
                        ArrayObject decodeParmsArray = (ArrayObject)decodeParmsObj;
                        // The first dictionary that has a BlackIs1 identifier decides the value,
                        // and the loop stops there whatever that value is. Dictionaries without
                        // the key are skipped.
                        foreach (PDFObject decodeParmsObjTmp in decodeParmsArray)
                        {
                            if (decodeParmsObjTmp.ObjType == PDFObject.ObjectType.Dictionary)
                            {
                                DictionaryObject decodeParmsDictTmp = (DictionaryObject)decodeParmsObjTmp;
                                PDFObject blackIs1Obj = decodeParmsDictTmp.GetValue("BlackIs1");
                                if (blackIs1Obj != null && blackIs1Obj.ObjType == PDFObject.ObjectType.Ident)
                                    if (string.Compare(((IdentObject)blackIs1Obj).value, Boolean.TrueString, true) == 0)
                                    {
                                        m_blackIs1 = true;
                                        break;
                                    }
                                    else
                                        break;
                            }
                        }
                    }
                }
            }
            SetDecodeArray(imageStream, doc);

            //Image dimensions
            {
                // Width may be direct or an indirect reference. The short key W is only used when
                // Width is absent, and it must be a direct number.
                PDFObject width = imageStream.StreamDictionary.GetValue("Width");
                if (width == null)
                    m_width = (int)((NumericObject)imageStream.StreamDictionary.GetValue("W")).Val;
                else
                {
                    if (width is IndirectRef) width = doc.GetPdfObject(width);
                    m_width = (int)((NumericObject)width).Val;
                }
            }
            {
                PDFObject height = imageStream.StreamDictionary.GetValue("Height");
                if (height == null)
                    m_height = (int)((NumericObject)imageStream.StreamDictionary.GetValue("H")).Val;
                else
                {
                    if (height is IndirectRef) height = doc.GetPdfObject(height);
                    m_height = (int)((NumericObject)height).Val;
                }
            }

            // Zero or negative sizes are rejected before any buffers are allocated from them.
            if (m_width <= 0 || m_height <= 0)
                throw new InvalidDataException("Image has invalid width/height.");

            // Applies only to an image with a hard Mask, not an SMask. The image takes the mask's
            // size. Native bitmaps are then stretched to it, and raw decoding reads rows at that
            // width.
            if (HasDifferentDimensionsThanMask())
            {
                Logger.Warn("Image dimensions are different than those of the mask image; updating the image dimensions.");
                m_width = m_imageMask.Width;
                m_height = m_imageMask.Height;
            }

            // Raw samples cannot be unpacked without a known colour space, except for image masks.
            if (m_imageEncoding == PDFStreamEncoding.Undefined &&
                m_colorSpace.Value == ColorSpaceValue.Unknown && !m_isImageMask)
                throw new NotSupportedException("Unsupported image colorspace");

            // Runs last because it needs the dimensions, the colour space, the decode state and
            // the masks.
            ParseBitmap(graphicGtateParameters);
        }
        /// <summary>
        /// True only for a non-mask image whose hard Mask differs from it in width or height. Soft
        /// masks are handled by tiling in ApplyMask instead.
        /// </summary>
        private bool HasDifferentDimensionsThanMask()
        {
            return (m_isImageMask == false && m_imageMask != null
                && (m_imageMask.Width != m_width || m_imageMask.Height != m_height));
        }
        /// <summary>
        /// Pixels are produced first, then the Decode mapping is applied to the raw component
        /// values, then they are converted to RGB and the mask alpha is merged. Image masks and
        /// TiffImage streams stop after decoding and may keep their native bitmap until MakeBitmap.
        /// </summary>
        private void ParseBitmap(GraphicStateParameters graphicStateParameters)
        {
            if (m_imageEncoding == PDFStreamEncoding.Undefined)
                ImageDataFromRawEncoding();
            else
                ImageDataFromNativeEncoding();
            NormalizeDecoding();

            // Images coming from CCITTFax DCT or JPX streams (possibly JBIG? or JBIG2?) are uncalibrated.
            // This means their colors are device dependent, and they need to be processed with the ICC profile
            // of the output device to know how they should be transformed.
            // It is also possible to sometimes add a color space to images coming from these compressed streams.
            if (m_isImageMask == false)
            {
                if (m_imageEncoding != PDFStreamEncoding.TiffImage)
                {
                    NormalizeColorSpace(graphicStateParameters);
                    ApplyMask();
                }
            }
        }
        private void ImageDataFromNativeEncoding()
        {
            // The decompressed bytes are wrapped in a memory stream so the image loaders can read
            // them.
            MemoryStream imgStream = new MemoryStream();
            imgStream.Write(m_imageBytes, 0, m_imageBytes.Length);
            imgStream.Seek(0, SeekOrigin.Begin);
            // Any failure while loading or scaling is replaced by one InvalidDataException, and
            // the underlying exception is not kept.
            try
            {
                LoadBitmap(imgStream);
                if (IsSmallerThanImageMask())
                {
                    Logger.Warn("Bitmap image dimensions are different than those of the mask image; scaling the bitmap.");
                    ScaleImageToFitMask();
                }
            }
            catch
            {
                throw new InvalidDataException("Image contains invalid data");
            }

            if (m_theBitmap == null || (m_theBitmap is Bitmap) == false)
                throw new InvalidDataException("Image contains invalid data");

            // A native 1bpp bitmap gets the palette built by EnsureBitmapPalette in place of its
            // own. With no lookup table that palette is [black, white], so NormalizeDecoding and
            // PostprocessImageMask start from a known order.
            if ((m_theBitmap.PixelFormat == PixelFormat.Format1bppIndexed))
            {
                EnsureBitmapPalette();
                ColorPalette toarr = m_theBitmap.Palette;
                toarr.Entries[0] = m_imagePalette[0];
                toarr.Entries[1] = m_imagePalette[1];
                m_theBitmap.Palette = toarr;
            }
        }
        /// <summary>
        /// Tries GDI+ first. If that fails, it reports the error and tries FreeImageProcessor on
        /// the raw bytes, then FreeImage's stream loader. When all three fail, the original GDI+
        /// exception is rethrown.
        /// </summary>
        private void LoadBitmap(MemoryStream stream)
        {
            try
            {
                m_theBitmap = (Bitmap)Bitmap.FromStream(stream);
            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(new UnexpectedErrorException("LoadBitmap method", ex));

                // There are still many issues with this image or any damage, when Bitmap tries to load it
                Logger.Debug("Trying FreeImage load using FreeImageProcessor");
                try
                {
                    // ToArray returns the whole buffer regardless of the stream position, so this
                    // attempt always sees the full image bytes.
                    var lstBitmap = new FreeImageProcessor().MakeBitmap(stream.ToArray());
                    // Keeps only the first bitmap in the returned sequence. If the sequence is
                    // empty, m_theBitmap stays null and the caller raises InvalidDataException.
                    foreach (Bitmap item in lstBitmap)
                    {
                        m_theBitmap = item;
                        break;
                    }
                }
                catch
                {
                    Logger.Debug("Trying FreeImage load using FreeImageAPI.FreeImage.LoadFromStream...");
                    try
                    {
                        var fiBitmap = FreeImageAPI.FreeImage.LoadFromStream(stream);
                        m_theBitmap = FreeImageAPI.FreeImage.GetBitmap(fiBitmap);
                    }
                    catch
                    {
                        Logger.Debug("FreeImage load failed, throwing original exception...");
                        throw ex;
                    }
                }

                Logger.Debug("FreeImage load succeeded");
            }
        }
        /// <summary>
        /// Draws the decoded bitmap stretched onto a 24bpp canvas the size of the hard mask.
        /// Example: a 100x50 image becomes 200x100 for a 200x100 mask, doubling each axis. Any
        /// alpha or palette of the source is flattened to RGB.
        /// </summary>
        private void ScaleImageToFitMask()
        {
            // Create a background bmp to "Re-Paint" over it the image from the stream
            var bitmap = new Bitmap(m_imageMask.Width, m_imageMask.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(bitmap);
            graph.DrawImage(m_theBitmap, new Rectangle(0, 0, m_imageMask.Width, m_imageMask.Height), new Rectangle(0, 0, m_theBitmap.Width, m_theBitmap.Height), GraphicsUnit.Pixel);

            m_theBitmap = bitmap;
        }
        /// <summary>
        /// Returns true whenever either dimension differs from the hard mask's, whether larger or
        /// smaller. It returns false when there is no bitmap or no hard mask.
        /// </summary>
        private bool IsSmallerThanImageMask()
        {
            return m_theBitmap != null && m_imageMask != null &&
                (m_theBitmap.Width != m_imageMask.Width || m_theBitmap.Height != m_imageMask.Height);
        }
        /// <summary>
        /// Applies the Decode mapping in the cheapest place available. For a native 1bpp bitmap it
        /// swaps palette entries. For the index form it rewrites palette colours. Otherwise it
        /// rewrites every pixel.
        /// </summary>
        private void NormalizeDecoding()
        {
            // If there is no decode array, do nothing
            if (m_decodeType == DecodeType.Default)
                return;
                
            // Reversed decoding still applies to indexed images. Only custom ranges are skipped,
            // because a palette index cannot be remapped linearly.
            if ((m_colorSpace.Value == ColorSpaceValue.Indexed) && (m_decodeType == DecodeType.Custom))
            {
                Logger.Warn("Indexed images with custom decode information are not supported. Ignoring decode array..");
                return;
            }
            if (m_theBitmap != null)
            {
                // Inverting a two-colour image only needs the palette entries swapped. Example:
                // [black, white] becomes [white, black], and the bits are left untouched.
                if (m_theBitmap.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    ColorPalette colAr = m_theBitmap.Palette;
                    Color temp = colAr.Entries[0];
                    Color temp2 = colAr.Entries[1];
                    colAr.Entries[0] = temp2;
                    colAr.Entries[1] = temp;
                    m_theBitmap.Palette = colAr;
                    return;
                }
            }
            if (m_imagePixelRef != null)
            {
                EnsureBitmapPalette();
                // Inverts each palette colour. Example: (0, 0, 0) becomes (255, 255, 255), and
                // (40, 40, 40) becomes (215, 215, 215).
                if (m_decodeType == DecodeType.Reversed)
                {
                    for (int i = 0; i < m_imagePalette.Length; i++)
                        m_imagePalette[i] = Color.FromArgb(255, 255 - m_imagePalette[i].R, 255 - m_imagePalette[i].G,
                            255 - m_imagePalette[i].B);
                }
                else//decode type is custom, m_colorspace can/would only be DeviceGray
                {
                    if (m_colorSpace.Value != ColorSpaceValue.DeviceGray)
                        throw new InvalidDataException("Can't apply the Decode array to this image type");
                    for (int i = 0; i < m_imagePalette.Length; i++)
                    {
                        // Maps each gray value v in 0..1 to Dmin + v*(Dmax - Dmin). Example:
                        // Decode [0.2 0.8] turns entry 255 into 0.8*255 = 204 and entry 0 into 51.
                        // Decode values must lie in 0..1, otherwise Color.FromArgb receives a
                        // value outside 0..255 and throws.
                        double gr = m_imagePalette[i].R / 255.0;
                        gr = (1 - gr) * m_decodeArray[0] + gr * m_decodeArray[1];
                        m_imagePalette[i] = Color.FromArgb(255, (int)Math.Round(255 * gr), (int)Math.Round(255 * gr), (int)Math.Round(255 * gr));
                    }
                }
                // When only the index form exists, the palette change is enough. If pixels also
                // exist, they are remapped below as well.
                if (m_imagePixels == null) return;
            }
            EnsureImagePixels();
            // Inverts each colour channel. Alpha is inverted only for DeviceCMYK, because there it
            // carries the K component rather than opacity.
            if (m_decodeType == DecodeType.Reversed)
            {
                for (int i = 0; i < m_height; i++)
                {
                    for (int j = 0; j < m_width; j++)
                    {
                        m_imagePixels[i][j].R = (byte)(255 - m_imagePixels[i][j].R);
                        m_imagePixels[i][j].G = (byte)(255 - m_imagePixels[i][j].G);
                        m_imagePixels[i][j].B = (byte)(255 - m_imagePixels[i][j].B);
                        if (m_colorSpace.Value == ColorSpaceValue.DeviceCMYK)
                            m_imagePixels[i][j].A = (byte)(255 - m_imagePixels[i][j].A);
                    }
                }
                return;
            }

            // Maps each component through its own pair. Example: with pair [0 0.5], R = 255 gives
            // 1 → 0.5 → 128, and R = 0 stays 0.
            for (int i = 0; i < m_height; i++)
            {
                for (int j = 0; j < m_width; j++)
                {
                    double r = m_imagePixels[i][j].R / 255.0;
                    double g = m_imagePixels[i][j].G / 255.0;
                    double b = m_imagePixels[i][j].B / 255.0;
                    double a = m_imagePixels[i][j].A / 255.0;
                    r = (1 - r) * m_decodeArray[0] + r * m_decodeArray[1];
                    // Gray images, and any decode array with a single pair, use only the first
                    // pair. They copy the result into G and B and force full opacity.
                    if (m_colorSpace.Value == ColorSpaceValue.DeviceGray || m_decodeArray.Length == 2)
                    {
                        g = b = r;
                        a = 1;
                    }
                    else
                    {
                        g = (1 - g) * m_decodeArray[2] + g * m_decodeArray[3];
                        b = (1 - b) * m_decodeArray[4] + b * m_decodeArray[5];
                        // RGB uses three pairs and keeps pixels opaque. Four-component spaces use
                        // the fourth pair for the channel stored in A.
                        if (m_colorSpace.Value == ColorSpaceValue.DeviceRGB)
                            a = 1;
                        else
                            a = (1 - a) * m_decodeArray[6] + a * m_decodeArray[7];
                    }
                    m_imagePixels[i][j].R = (byte)(int)Math.Round(255.0 * r);
                    m_imagePixels[i][j].G = (byte)(int)Math.Round(255.0 * g);
                    m_imagePixels[i][j].B = (byte)(int)Math.Round(255.0 * b);
                    m_imagePixels[i][j].A = (byte)(int)Math.Round(255.0 * a);
                }
            }
        }
        /// <summary>
        /// Converts the pixel arrays to RGB in place according to the image colour space. Each
        /// branch first makes sure pixels exist, converting from the bitmap or index form if
        /// needed.
        /// </summary>
        private void NormalizeColorSpace(GraphicStateParameters graphicStateParameters)
        {
            switch (m_colorSpace.Value)
            {
                case ColorSpaceValue.Indexed:
                case ColorSpaceValue.DeviceGray:
                case ColorSpaceValue.DeviceRGB:
                    return;//No changes required. Indexed images already converted to palette
                // Raw decoding copies the gray sample into R, so R alone is passed to the CalGray
                // conversion.
                case ColorSpaceValue.CalGray:
                    {
                        EnsureImagePixels();
                        PDFColorSpaceCalGrayParameters calGrayParameters = m_colorSpace.calGrayParameters;
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                Color color = PDFColor.CalGraytoRGB(m_imagePixels[i][j].R / 255.0, calGrayParameters);
                                m_imagePixels[i][j].R = color.R;
                                m_imagePixels[i][j].G = color.G;
                                m_imagePixels[i][j].B = color.B;
                            }
                        }
                        return;
                    }
                case ColorSpaceValue.CalRGB:
                    {
                        EnsureImagePixels();
                        PDFColorSpaceCalRGBParameters calRGBParameters = m_colorSpace.calRGBParameters;
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                double r = m_imagePixels[i][j].R / 255.0;
                                double g = m_imagePixels[i][j].G / 255.0;
                                double b = m_imagePixels[i][j].B / 255.0;
                                Color color = PDFColor.CieCalRGBtoRGB(r, g, b, calRGBParameters);
                                m_imagePixels[i][j].R = color.R;
                                m_imagePixels[i][j].G = color.G;
                                m_imagePixels[i][j].B = color.B;
                            }
                        }
                        return;
                    }
                case ColorSpaceValue.DeviceCMYK:
                    {
                        EnsureImagePixels();
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                // JPEG CMYK data goes through AmbiguousFormatSetPixel, which
                                // treats R, G and B as colour and A as a scale. Other streams
                                // convert the C, M, Y, K values held in R, G, B, A through the
                                // CMYK formula.
                                if (m_imageEncoding == PDFStreamEncoding.JpegImage)
                                    m_imagePixels[i][j] = AmbiguousFormatSetPixel(m_imagePixels[i][j]);
                                else
                                {
                                    double c = m_imagePixels[i][j].R / 255.0;
                                    double m = m_imagePixels[i][j].G / 255.0;
                                    double y = m_imagePixels[i][j].B / 255.0;
                                    double k = m_imagePixels[i][j].A / 255.0;
                                    Color color = PDFColor.ConvertFromCMYKtoRGB(c, m, y, k);
                                    m_imagePixels[i][j].A = color.A;
                                    m_imagePixels[i][j].R = color.R;
                                    m_imagePixels[i][j].G = color.G;
                                    m_imagePixels[i][j].B = color.B;
                                }
                            }
                        }
                        return;
                    }
                case ColorSpaceValue.Lab:
                    {
                        EnsureImagePixels();
                        PDFColorSpaceLabParameters labParameters = m_colorSpace.LabParameters;
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                // L is rescaled from 0..255 to 0..100. The a and b values are
                                // mapped linearly onto the ranges from the colour space. Example:
                                // with Amin -100 and Amax 100, G = 128 gives -100 + 128*200/255 ≈
                                // 0.39.
                                double L = m_imagePixels[i][j].R / 2.55;
                                double A = labParameters.Amin + m_imagePixels[i][j].G * (labParameters.Amax - labParameters.Amin) / 255.0;
                                double B = labParameters.Bmin + m_imagePixels[i][j].B * (labParameters.Bmax - labParameters.Bmin) / 255.0;
                                Color color = PDFColor.CieLABtoRGB(L, A, B, labParameters);
                                m_imagePixels[i][j].A = color.A;
                                m_imagePixels[i][j].R = color.R;
                                m_imagePixels[i][j].G = color.G;
                                m_imagePixels[i][j].B = color.B;
                            }
                        }
                        return;
                    }
                case ColorSpaceValue.Separation:
                    {
                        EnsureImagePixels();
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                // The single tint was copied into R, G and B during raw decoding,
                                // so R supplies it to the separation lookup.
                                double tin = m_imagePixels[i][j].R / 255.0;
                                Color RGBColor = m_colorSpace.SeparationGetColor(tin);
                                m_imagePixels[i][j].A = RGBColor.A;
                                m_imagePixels[i][j].R = RGBColor.R;
                                m_imagePixels[i][j].G = RGBColor.G;
                                m_imagePixels[i][j].B = RGBColor.B;
                            }
                        }
                        return;
                    }

                case ColorSpaceValue.DeviceN:
                    {
                        EnsureImagePixels();
                        for (int i = 0; i < m_height; i++)
                        {
                            for (int j = 0; j < m_width; j++)
                            {
                                // Single-component DeviceN tints are scaled by the stroke alpha CA
                                // when a stroke colour is set, otherwise by the fill alpha ca.
                                // Example: R = 255 with ca = 0.5 gives tint 0.5. A zero tint
                                // becomes opaque white without calling the colour function.
                                if (m_colorSpace.ColorComponentCount == 1)
                                {
                                    double ca;
                                    double CA;
                                    {
                                        //Try newer PDF reference way.
                                        ca = graphicStateParameters.ca;
                                        CA = graphicStateParameters.CA;
                                    }
                                    double tint;
                                    if (m_hasStrokingColor)
                                        tint = m_imagePixels[i][j].R * CA / 0xff;
                                    else
                                        tint = m_imagePixels[i][j].R * ca / 0xff;
                                    if (tint != 0)
                                    {
                                        Color cola = m_colorSpace.DeviceNGetColor(new double[] { tint });
                                        m_imagePixels[i][j].A = cola.A;
                                        m_imagePixels[i][j].R = cola.R;
                                        m_imagePixels[i][j].G = cola.G;
                                        m_imagePixels[i][j].B = cola.B;
                                    }
                                    else
                                    {
                                        m_imagePixels[i][j].A = 255;
                                        m_imagePixels[i][j].R = 255;
                                        m_imagePixels[i][j].G = 255;
                                        m_imagePixels[i][j].B = 255;
                                    }
                                }
                                else if (m_colorSpace.ColorComponentCount == 3)
                                {
                                    double r = m_imagePixels[i][j].R / 255.0;
                                    double g = m_imagePixels[i][j].G / 255.0;
                                    double b = m_imagePixels[i][j].B / 255.0;
                                    Color color = m_colorSpace.DeviceNGetColor(new double[] { r, g, b});
                                    m_imagePixels[i][j].R = color.R;
                                    m_imagePixels[i][j].G = color.G;
                                    m_imagePixels[i][j].B = color.B;
                                }
                                else if (m_colorSpace.ColorComponentCount == 4)
                                {
                                    double A = m_imagePixels[i][j].A / 255.0;
                                    double R = m_imagePixels[i][j].R / 255.0;
                                    double G = m_imagePixels[i][j].G / 255.0;
                                    double B = m_imagePixels[i][j].B / 255.0;
                                    Color color = m_colorSpace.DeviceNGetColor(new double[] { A, R, G, B });
                                    m_imagePixels[i][j].A = color.A;
                                    m_imagePixels[i][j].R = color.R;
                                    m_imagePixels[i][j].G = color.G;
                                    m_imagePixels[i][j].B = color.B;
                                }
                            }
                        }
                        return;
                    }
                // Colour spaces without a branch keep their decoded values unchanged, so the
                // output may show wrong colours.
                default:
                    Logger.Warn(string.Format("Unsupported image ColorSpace: {0}. The image may not display correctly", m_colorSpace.Value));
                    return;
            }
        }
        /// <summary>
        /// Scales R, G and B by A/255 in integer arithmetic, then makes the pixel opaque. Example:
        /// R = 200 with A = 128 gives 200*128/255 = 100.
        /// </summary>
        private Pixel32 AmbiguousFormatSetPixel(Pixel32 temp)
        {
            temp.R = (byte)(temp.R * temp.A / 255);
            temp.G = (byte)(temp.G * temp.A / 255);
            temp.B = (byte)(temp.B * temp.A / 255);
            temp.A = 255;
            return temp;
        }
        /// <summary>
        /// Merges mask data into the alpha channel. A soft mask takes priority over a hard Mask.
        /// The image is first tiled up to the larger of the two sizes, and the mask is indexed
        /// modulo its own size, so a smaller mask repeats across the image.
        /// </summary>
        private void ApplyMask()
        {
            if (m_imageSoftMask == null && m_imageMask == null)
                return;
            PDFImage maskTemp;
            bool isSoftMask = false;
            if (m_imageSoftMask != null)
            {
                maskTemp = m_imageSoftMask;
                isSoftMask = true;
            }
            else
                maskTemp = m_imageMask;

            EnsureImagePixels();
            // Mask images skip colour conversion and ApplyMask, so their data may still be in
            // bitmap or index form. Here it becomes pixels, which for a 1bpp mask have R of 0 or
            // 255.
            maskTemp.EnsureImagePixels();

            //Try to make mask look better when tiling.
            int maxHeight = Math.Max(m_height, maskTemp.m_height);
            int maxWidth = Math.Max(m_width, maskTemp.m_width);

            if (m_height < maxHeight)
                Array.Resize<Pixel32[]>(ref m_imagePixels, maxHeight);

            for (int i = 0; i < maxHeight; i++)
            {
                int iTemp = i % m_height;

                // Array.Resize creates a new array when a row is null. Rows past the old height
                // therefore start at column 0 and copy from a row above, which was already widened
                // in an earlier pass.
                Array.Resize<Pixel32>(ref m_imagePixels[i], maxWidth);

                for (int j = (i < m_height) ? m_width : 0; j < maxWidth; j++)
                {
                    int jTemp = j % m_width;
                    m_imagePixels[i][j] = m_imagePixels[iTemp][jTemp];
                }
            }
            m_height = maxHeight;
            m_width = maxWidth;

            for (int i = 0; i < m_height; i++)
                for (int j = 0; j < m_width; j++)
                {
                    if (isSoftMask)
                    {
                        // In a soft mask, R is the opacity. Example: R = 64 gives alpha 64. R =
                        // 255 leaves the existing alpha in place.
                        if (maskTemp.m_imagePixels[i % maskTemp.m_height][j % maskTemp.m_width].R != 255)
                            m_imagePixels[i][j].A = maskTemp.m_imagePixels[i % maskTemp.m_height][j % maskTemp.m_width].R;
                    }
                    else
                    {
                        // In a hard mask, a nonzero R lowers opacity. Example: R = 255 gives alpha
                        // 0, which is fully transparent. R = 0 keeps the pixel as it is.
                        if (maskTemp.m_imagePixels[i % maskTemp.m_height][j % maskTemp.m_width].R != 0x0)
                            m_imagePixels[i][j].A = (byte)(255 - maskTemp.m_imagePixels[i % maskTemp.m_height][j % maskTemp.m_width].R);
                    }
                }
        }
        /// <summary>
        /// Any mask needs 32bpp ARGB to carry the merged alpha. Indexed and DeviceGray images map
        /// 1, 4 or 8 bits per component to the matching indexed format, and all other colour spaces
        /// use 24bpp RGB. The palette is built here so that MakeBitmap can fill it.
        /// </summary>
        private void ComputeOutputParameters()
        {
            if (m_imageSoftMask != null || m_imageMask != null)
            {
                m_outputPixelFormat = PixelFormat.Format32bppArgb;
                return;
            }
            switch (m_colorSpace.Value)
            {
                case ColorSpaceValue.Indexed:
                case ColorSpaceValue.DeviceGray:
                    EnsureBitmapPalette();
                    switch (m_bitsPerComponent)
                    {
                        case 1:
                            m_outputPixelFormat = PixelFormat.Format1bppIndexed;
                            return;
                        case 4:
                            m_outputPixelFormat = PixelFormat.Format4bppIndexed;
                            return;
                        case 8:
                            m_outputPixelFormat = PixelFormat.Format8bppIndexed;
                            return;
                    }
                    return;
                default:
                    m_outputPixelFormat = PixelFormat.Format24bppRgb;
                    return;
            }
        }
        /// <summary>
        /// Leaves a bitmap that is still present untouched, for example a native TiffImage result.
        /// Otherwise it packs the index form or the pixels into a new bitmap row by row, copies the
        /// buffer in one step, and frees the intermediate arrays.
        /// </summary>
        private void MakeBitmap()
        {
            if (m_theBitmap != null)
                return;
            // An indexed format is usable only when the index form exists. For example, a gray
            // image whose pixels were built by ApplyMask or NormalizeDecoding falls back to 24bpp.
            if (((m_outputPixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed) && (m_imagePixelRef == null))
                m_outputPixelFormat = PixelFormat.Format24bppRgb;
            if ((m_outputPixelFormat & PixelFormat.Indexed) != PixelFormat.Indexed)
                EnsureImagePixels();

            m_theBitmap = new Bitmap(m_width, m_height, m_outputPixelFormat);

            int imageStride;
            // The bits are locked only to learn the stride, which GDI+ pads to a multiple of 4
            // bytes. Example: 10 pixels at 24bpp need 30 bytes, and the stride is 32.
            BitmapData data = m_theBitmap.LockBits(
                new Rectangle(0, 0, m_width, m_height),
                ImageLockMode.ReadOnly, m_outputPixelFormat
                );
            imageStride = data.Stride;
            m_theBitmap.UnlockBits(data);

            if ((m_outputPixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed)
            {
                // Copies at most as many colours as both palettes hold. Example: an 8bpp bitmap
                // with a 256-entry image palette copies all 256.
                int count = Math.Min(m_theBitmap.Palette.Entries.Length, m_imagePalette.Length);
                ColorPalette toarr = m_theBitmap.Palette;
                for (int i = 0; i < count; i++)
                    toarr.Entries[i] = m_imagePalette[i];
                m_theBitmap.Palette = toarr;
            }

            byte[] outputBytes = new byte[m_height * imageStride];

            for (int r = 0; r < m_height; r++)
            {
                int pos = r * imageStride;
                switch (m_outputPixelFormat)
                {
                    // Pixels are packed most significant bit first, and any nonzero index sets the
                    // bit. Example: pixel 10 lands in byte 1 at bit 5, mask 0x20.
                    case PixelFormat.Format1bppIndexed:
                        for (int i = 0; i < m_width; i++)
                        {
                            int bytePos = pos + (i / 8);
                            int bitPos = 7 - (i % 8);
                            if (m_imagePixelRef[r][i] != 0)
                                outputBytes[bytePos] = (byte)(outputBytes[bytePos] | (1 << bitPos));
                            else
                                outputBytes[bytePos] = (byte)(outputBytes[bytePos] & ~(1 << bitPos));
                        }
                        continue;
                    // Even pixels go in the high nibble and odd pixels in the low nibble. Example:
                    // indices 3 and 10 pack into 0x3A.
                    case PixelFormat.Format4bppIndexed:
                        for (int i = 0; i < m_width; i++)
                        {
                            int bytePos = pos + (i / 2);
                            if (i % 2 == 0)
                                outputBytes[bytePos] = (byte)((((int)m_imagePixelRef[r][i]) << 4) | (outputBytes[bytePos] & 0x0F));
                            else
                                outputBytes[bytePos] = (byte)((m_imagePixelRef[r][i] & 0x0F) | (outputBytes[bytePos] & 0xF0));
                        }
                        continue;

                    // Each index row is one byte per pixel. It is no longer than the stride, so it
                    // copies straight into place.
                    case PixelFormat.Format8bppIndexed:
                        m_imagePixelRef[r].CopyTo(outputBytes, pos);
                        continue;
                    // GDI+ stores 24bpp pixels in memory as B, G, R. The 32bpp case below adds A
                    // as the fourth byte.
                    case PixelFormat.Format24bppRgb:
                        for (int i = 0; i < m_width; i++)
                        {
                            outputBytes[pos + 3 * i + 2] = m_imagePixels[r][i].R;
                            outputBytes[pos + 3 * i + 1] = m_imagePixels[r][i].G;
                            outputBytes[pos + 3 * i + 0] = m_imagePixels[r][i].B;
                        }
                        continue;
                    case PixelFormat.Format32bppArgb:
                        for (int i = 0; i < m_width; i++)
                        {
                            outputBytes[pos + 4 * i + 3] = m_imagePixels[r][i].A;
                            outputBytes[pos + 4 * i + 2] = m_imagePixels[r][i].R;
                            outputBytes[pos + 4 * i + 1] = m_imagePixels[r][i].G;
                            outputBytes[pos + 4 * i + 0] = m_imagePixels[r][i].B;
                        }
                        continue;
                }
            }

            data = m_theBitmap.LockBits(new Rectangle(0, 0, m_width, m_height), ImageLockMode.WriteOnly, m_outputPixelFormat);
            System.Runtime.InteropServices.Marshal.Copy(outputBytes, 0, data.Scan0, outputBytes.Length);
            m_theBitmap.UnlockBits(data);

            // The arrays are released once the bitmap holds the data. After this, GetBitmap's flag
            // stops any second conversion.
            m_imagePixels = null;
            m_imagePixelRef = null;
            m_imagePalette = null;
            return;
        }
        /// <summary>
        /// Example: the 4bpp palette steps by 17, so index 15 is white (255). The 8bpp palette maps
        /// each index to the equal gray. Any other format throws.
        /// </summary>
        private void SetDefaultImagePalette(PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormat.Format1bppIndexed)
            {
                m_imagePalette = new Color[2];

                m_imagePalette[0] = Color.Black;
                m_imagePalette[1] = Color.White;

                return;
            }
            if (pixelFormat == PixelFormat.Format4bppIndexed)
            {
                m_imagePalette = new Color[16];

                for (int i = 0; i < 16; i++)
                    m_imagePalette[i] = Color.FromArgb(i * 17, i * 17, i * 17);

                return;
            }
            if (pixelFormat == PixelFormat.Format8bppIndexed)
            {
                m_imagePalette = new Color[256];

                for (int i = 0; i < 256; i++)
                    m_imagePalette[i] = Color.FromArgb(i, i, i);

                return;
            }
            throw new Exception("Cannot create default image palette for pixel format: " + pixelFormat.ToString());
        }
        /// <summary>
        /// Pixels are produced from the bitmap first (this also builds the index form for indexed
        /// bitmaps), and otherwise from the index form through the palette. With neither source
        /// present it throws.
        /// </summary>
        private void EnsureImagePixels()
        {
            if (m_imagePixels != null)
                return;
            if (m_theBitmap != null)
            {
                LoadImagePixelsFromBitmap(true);
                return;
            }
            if (m_imagePixelRef != null)
            {
                LoadImagePixelsFromPixelRef();
                return;
            }
            throw new InvalidDataException("Can't get image pixels");
        }
        private void EnsureImagePixelRefOrPixels()
        {
            if (m_imagePixels != null || m_imagePixelRef != null)
                return;
            if (m_theBitmap != null)
            {
                LoadImagePixelsFromBitmap(false);
                return;
            }
            throw new InvalidDataException("Can't get image pixels");
        }
        /// <summary>
        /// Looks up each index in the palette and makes the pixel opaque. The palette has 2^bpc
        /// entries, so every index read at m_bitsPerComponent is in range.
        /// </summary>
        private void LoadImagePixelsFromPixelRef()
        {
            if (m_imagePalette == null)
                throw new InvalidDataException("Image color palette missing");

            m_imagePixels = new Pixel32[m_height][];
            for (int i = 0; i < m_height; i++)
                m_imagePixels[i] = new Pixel32[m_width];

            for (int i = 0; i < m_height; i++)
            {
                for (int j = 0; j < m_width; j++)
                {
                    Color temp = m_imagePalette[m_imagePixelRef[i][j]];
                    m_imagePixels[i][j].R = temp.R;
                    m_imagePixels[i][j].G = temp.G;
                    m_imagePixels[i][j].B = temp.B;
                    m_imagePixels[i][j].A = 255;
                }
            }
        }
        /// <summary>
        /// Copies the locked bitmap bytes into arrays sized to the bitmap's own width and height.
        /// It then sets m_theBitmap to null, so later steps work on the arrays and MakeBitmap
        /// builds a fresh output.
        /// </summary>
        private void LoadImagePixelsFromBitmap(bool forceLoadPixels)
        {
            bool loadPixels = ((m_theBitmap.PixelFormat & PixelFormat.Indexed) != PixelFormat.Indexed);
            if (forceLoadPixels == true)
                loadPixels = true;

            BitmapData data = m_theBitmap.LockBits(new Rectangle(0, 0, m_theBitmap.Width, m_theBitmap.Height), ImageLockMode.ReadOnly, m_theBitmap.PixelFormat);
            int imageStride = data.Stride;
            Byte[] byteArray = new Byte[imageStride * data.Height];
            Marshal.Copy(data.Scan0, byteArray, 0, byteArray.Length);
            m_theBitmap.UnlockBits(data);

            if (loadPixels)
            {
                m_imagePixels = new Pixel32[m_theBitmap.Height][];
                for (int i = 0; i < m_theBitmap.Height; i++)
                    m_imagePixels[i] = new Pixel32[m_theBitmap.Width];
            }
            if (m_theBitmap.PixelFormat == PixelFormat.Format24bppRgb)
            {
                for (int r = 0; r < data.Height; r++)
                {
                    for (int c = 0; c < data.Width; c++)
                    {
                        m_imagePixels[r][c].A = 255;
                        // The 24bpp memory order is B, G, R, so the bytes are swapped into the R,
                        // G, B fields.
                        m_imagePixels[r][c].R = byteArray[r * imageStride + 3 * c + 2];
                        m_imagePixels[r][c].G = byteArray[r * imageStride + 3 * c + 1];
                        m_imagePixels[r][c].B = byteArray[r * imageStride + 3 * c + 0];
                    }
                }
            }
            else if (m_theBitmap.PixelFormat == Format32bppCmyk)
            {
                // The four CMYK bytes are stored in order into R, G, B, A for the CMYK conversion
                // in NormalizeColorSpace.
                for (int r = 0; r < data.Height; r++)
                {
                    for (int c = 0; c < data.Width; c++)
                    {
                        Pixel32 tmpPixel = m_imagePixels[r][c];
                        long ptr = r * imageStride + c * 4;
                        tmpPixel.R = byteArray[ptr++];
                        tmpPixel.G = byteArray[ptr++];
                        tmpPixel.B = byteArray[ptr++];
                        tmpPixel.A = byteArray[ptr];
                        m_imagePixels[r][c] = tmpPixel;
                    }
                }
            }
            else if ((m_theBitmap.PixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed)
            {
                // Index-to-colour lookups use the palette built from the colour space and
                // m_bitsPerComponent, not the palette stored in the bitmap.
                EnsureBitmapPalette();
                m_imagePixelRef = new byte[m_theBitmap.Height][];
                for (int i = 0; i < m_theBitmap.Height; i++)
                    m_imagePixelRef[i] = new byte[m_theBitmap.Width];

                PixelFormat opixelformat = m_theBitmap.PixelFormat;
                for (int r = 0; r < data.Height; r++)
                {
                    for (int c = 0; c < data.Width; c++)
                    {
                        byte value;
                        switch (opixelformat)
                        {
                            case PixelFormat.Format4bppIndexed:
                                // Unpacks pixels the same way MakeBitmap packs them: high nibble
                                // first for 4bpp, most significant bit first for 1bpp.
                                value = byteArray[r * imageStride + c / 2];
                                value = (c % 2 == 0) ? (byte)(value >> 4) : (byte)(value & 0x0F);
                                break;
                            case PixelFormat.Format1bppIndexed:
                                value = byteArray[r * imageStride + c / 8];
                                value = ((value & (1 << (7 - c % 8))) == 0) ? (byte)0x0 : (byte)1;
                                break;
                            default:
                                if (opixelformat == PixelFormat.Format8bppIndexed)
                                    value = byteArray[r * imageStride + c];
                                else
                                    throw new NotSupportedException("Native image PixelFormat not supported: " + m_theBitmap.PixelFormat.ToString());
                                break;
                        }
                        m_imagePixelRef[r][c] = value;
                        if (loadPixels)
                        {
                            m_imagePixels[r][c].A = 255;
                            m_imagePixels[r][c].R = m_imagePalette[value].R;
                            m_imagePixels[r][c].G = m_imagePalette[value].G;
                            m_imagePixels[r][c].B = m_imagePalette[value].B;
                        }
                    }
                }
            }
            else
                throw new NotSupportedException("Native image PixelFormat not supported: " + m_theBitmap.PixelFormat.ToString());

            m_theBitmap = null;
        }
        /// <summary>
        /// Builds a palette of 2^bpc colours from the colour space lookup table. Without a table, a
        /// gray default is used. Slots past the end of the table are white. Example: a 4-entry
        /// table at bpc 8 gives 256 colours, 252 of them white.
        /// </summary>
        private void EnsureBitmapPalette()
        {
            if (m_imagePalette != null)
                return;
            int palColorCount = 0;
            PixelFormat tbpf;

            switch (m_bitsPerComponent)
            {
                case 1:
                    palColorCount = (int)Math.Pow(2, m_bitsPerComponent);
                    tbpf = PixelFormat.Format1bppIndexed;
                    break;

                case 4:
                    palColorCount = (int)Math.Pow(2, m_bitsPerComponent);
                    tbpf = PixelFormat.Format4bppIndexed;
                    break;

                case 8:
                    palColorCount = (int)Math.Pow(2, m_bitsPerComponent);
                    tbpf = PixelFormat.Format8bppIndexed;
                    break;

                default:
                    throw new NotSupportedException("Image format not supported: Indexed, BitsPerComponent=" + m_bitsPerComponent.ToString());
            }
            if (m_colorSpace.LookUPTable == null || m_colorSpace.LookUPTable.Count == 0)
            {
                SetDefaultImagePalette(tbpf);
                return;
            }
            m_imagePalette = new Color[palColorCount];
            for (int i = 0; i < palColorCount; i++)
            {
                if (i < m_colorSpace.LookUPTable.Count)//For indexed colorspaces
                {
                    int r, g, b;
                    // A single-component table is read as gray unless the base space is DeviceN,
                    // in which case the DeviceN function handles it.
                    if (m_colorSpace.ColorComponentCount == 1 && m_colorSpace.BaseColorSpace.Value != ColorSpaceValue.DeviceN)
                    {//It was a 1 component devicegray
                        int val = (int)m_colorSpace.LookUPTable[i][0];
                        b = val;
                        g = val;
                        r = val;
                    }
                    else if (m_colorSpace.BaseColorSpace.Value == ColorSpaceValue.DeviceCMYK)
                    {
                        double c = ((int)m_colorSpace.LookUPTable[i][0]) / 255.0;
                        double m = ((int)m_colorSpace.LookUPTable[i][1]) / 255.0;
                        double y = ((int)m_colorSpace.LookUPTable[i][2]) / 255.0;
                        double k = ((int)m_colorSpace.LookUPTable[i][3]) / 255.0;
                        Color color = PDFColor.ConvertFromCMYKtoRGB(c, m, y, k);
                        r = color.R;
                        g = color.G;
                        b = color.B;
                    }
                    else if (m_colorSpace.BaseColorSpace.Value == ColorSpaceValue.Lab)
                    {
                        PDFColorSpaceLabParameters par = m_colorSpace.BaseColorSpace.LabParameters;
                        // Uses the same Lab rescaling as NormalizeColorSpace, with the ranges
                        // taken from the base colour space.
                        double L = ((int)m_colorSpace.LookUPTable[i][0]) / 2.55;
                        double A = par.Amin + ((int)m_colorSpace.LookUPTable[i][1]) * (par.Amax - par.Amin) / 255.0;
                        double B = par.Bmin + ((int)m_colorSpace.LookUPTable[i][2]) * (par.Bmax - par.Bmin) / 255.0;
                        Color color = PDFColor.CieLABtoRGB(L, A, B, par);
                        r = color.R;
                        g = color.G;
                        b = color.B;
                    }
                    else if (m_colorSpace.BaseColorSpace.Value == ColorSpaceValue.DeviceRGB)
                    {
                        r = (int)m_colorSpace.LookUPTable[i][0];
                        g = (int)m_colorSpace.LookUPTable[i][1];
                        b = (int)m_colorSpace.LookUPTable[i][2];
                    }
                    else if (m_colorSpace.BaseColorSpace.Value == ColorSpaceValue.DeviceN)
                    {
                        // DeviceN table components are normalised to 0..1 before the base space's
                        // colour function is applied.
                        double[] comps = new double[m_colorSpace.LookUPTable[i].Count];
                        for (int j = 0; j < m_colorSpace.LookUPTable[i].Count; j++)
                            comps[j] = ((int)m_colorSpace.LookUPTable[i][j]) / 255f;

                        Color color = m_colorSpace.BaseColorSpace.DeviceNGetColor(comps);
                        r = color.R;
                        g = color.G;
                        b = color.B;
                    }
                    else
                    {
                        // For an unknown base space, the first three table values are used
                        // directly as R, G and B.
                        Logger.Warn("Unknown indexed image base colorspace. Image may not display correctly");
                        r = (int)m_colorSpace.LookUPTable[i][0];
                        g = (int)m_colorSpace.LookUPTable[i][1];
                        b = (int)m_colorSpace.LookUPTable[i][2];
                    }
                    m_imagePalette[i] = Color.FromArgb(255, r, g, b);
                }
                else//Set (default) value to white
                    m_imagePalette[i] = Color.White;
            }
        }

        /// <summary>
        /// Unpacks raw samples row by row. Each row is padded to a whole byte. Indexed and
        /// DeviceGray images keep raw sample values in the index form. All other spaces scale 1-bit
        /// and 4-bit samples to 0..255 and store them in pixels.
        /// </summary>
        private void ImageDataFromRawEncoding()
        {
            int numColorComponents;
            if (m_colorSpace.Value == ColorSpaceValue.Indexed || m_colorSpace.Value == ColorSpaceValue.DeviceGray)
                numColorComponents = 1;
            else
                numColorComponents = m_colorSpace.ColorComponentCount;

            // Bits per pixel. Example: width 10 in RGB at bpc 4 is 120 bits, so a row is 15 bytes.
            // Width 5 in gray at bpc 1 is 5 bits, rounded up to 1 byte.
            int sourceStride = m_bitsPerComponent * numColorComponents;
            long rowByteCount = ((long)m_width * sourceStride + 7) / 8;
            // The product is computed in long so that oversized dimensions are rejected instead of
            // overflowing the later allocation.
            if (rowByteCount * m_height > int.MaxValue)
                throw new InvalidDataException("Image has invalid width/height.");
            int sourcePadding = (int)rowByteCount;
            // Short streams are padded with zero bytes, so missing rows decode as zero samples.
            if (m_imageBytes.Length < (m_height * sourcePadding))
            {
                byte[] tempBytes = new byte[m_height * sourcePadding];
                m_imageBytes.CopyTo(tempBytes, 0);
                for (int i = m_imageBytes.Length; i < tempBytes.Length; i++)
                    tempBytes[i] = 0;
                m_imageBytes = tempBytes;
            }

            if (m_colorSpace.Value == ColorSpaceValue.Indexed || m_colorSpace.Value == ColorSpaceValue.DeviceGray)
            {
                EnsureBitmapPalette();
                m_imagePixelRef = new byte[m_height][];
                for (int i = 0; i < m_height; i++)
                    m_imagePixelRef[i] = new byte[m_width];
            }
            else
            {
                m_imagePixels = new Pixel32[m_height][];
                for (int i = 0; i < m_height; i++)
                    m_imagePixels[i] = new Pixel32[m_width];
            }

            for (int i = 0; i < m_height; i++)
            {
                int sptr = i * sourcePadding;
                for (int j = 0; j < m_width; j++)
                {
                    byte[] outComps = new byte[numColorComponents];
                    for (int k = 0; k < numColorComponents; k++)
                    {
                        switch (m_bitsPerComponent)
                        {
                            case 4:
                                // Positions are counted in samples along the row. Example: RGB at
                                // bpc 4, pixel 1, component 0 is sample 3, which is in byte 1 at
                                // the low nibble.
                                outComps[k] = m_imageBytes[sptr + ((numColorComponents * j + k) / 2)];
                                if ((numColorComponents * j + k) % 2 == 0)
                                    outComps[k] >>= 4;
                                else
                                    outComps[k] &= 0x0F;
                                if (m_colorSpace.Value == ColorSpaceValue.Indexed || m_colorSpace.Value == ColorSpaceValue.DeviceGray)
                                    continue;
                                // Scales a 4-bit value to 8 bits. Example: 0xF becomes 255 and 0x8
                                // becomes 136.
                                outComps[k] *= 17;
                                continue;
                            case 1:
                                outComps[k] = m_imageBytes[sptr + ((numColorComponents * j + k) / 8)];
                                // Example: sample 10 is in byte 1 at bit 7 - 2 = 5. A set bit
                                // becomes 255 except in the index form.
                                int offset = 7 - ((numColorComponents * j + k) % 8);
                                outComps[k] = ((outComps[k] & ((byte)(1 << offset))) != 0) ? (byte)1 : (byte)0;
                                if (m_colorSpace.Value != ColorSpaceValue.Indexed && m_colorSpace.Value != ColorSpaceValue.DeviceGray)
                                    outComps[k] *= 255;
                                continue;
                            case 8:
                                outComps[k] = m_imageBytes[sptr + numColorComponents * j + k];
                                continue;
                        }
                    }
                    switch (m_colorSpace.Value)
                    {
                        case ColorSpaceValue.DeviceGray:
                        case ColorSpaceValue.Indexed:
                            m_imagePixelRef[i][j] = outComps[0];
                            continue;
                        case ColorSpaceValue.DeviceN:
                            // Alpha is not set here for single-component DeviceN.
                            // NormalizeColorSpace overwrites all four channels for those pixels.
                            if (m_colorSpace.ColorComponentCount == 1)
                            {
                                m_imagePixels[i][j].R = outComps[0];
                                m_imagePixels[i][j].G = outComps[0];
                                m_imagePixels[i][j].B = outComps[0];
                            }
                            else if (m_colorSpace.ColorComponentCount == 3)
                            {
                                m_imagePixels[i][j].A = 255;
                                m_imagePixels[i][j].R = outComps[0];
                                m_imagePixels[i][j].G = outComps[1];
                                m_imagePixels[i][j].B = outComps[2];
                            }
                            else if (m_colorSpace.ColorComponentCount == 4)
                            {
                                m_imagePixels[i][j].R = outComps[0];
                                m_imagePixels[i][j].G = outComps[1];
                                m_imagePixels[i][j].B = outComps[2];
                                m_imagePixels[i][j].A = outComps[3];
                            }
                            continue;

                        case ColorSpaceValue.Separation:
                            m_imagePixels[i][j].A = 255;
                            m_imagePixels[i][j].R = outComps[0];
                            m_imagePixels[i][j].G = outComps[0];
                            m_imagePixels[i][j].B = outComps[0];
                            continue;
                        case ColorSpaceValue.DeviceRGB:
                        case ColorSpaceValue.CalRGB:
                        case ColorSpaceValue.Lab:
                            m_imagePixels[i][j].A = 255;
                            m_imagePixels[i][j].R = outComps[0];
                            m_imagePixels[i][j].G = outComps[1];
                            m_imagePixels[i][j].B = outComps[2];
                            continue;
                        // C, M, Y and K are parked in R, G, B and A until NormalizeColorSpace
                        // converts them.
                        case ColorSpaceValue.DeviceCMYK:
                            m_imagePixels[i][j].R = outComps[0];
                            m_imagePixels[i][j].G = outComps[1];
                            m_imagePixels[i][j].B = outComps[2];
                            m_imagePixels[i][j].A = outComps[3];
                            continue;
                    }
                }
            }
        }
        /// <summary>
        /// Reads Decode, or D as a fallback. The array must hold exactly two numbers per component.
        /// Identity [0 1 ...] keeps Default, all-[1 0] becomes Reversed, and anything else is
        /// Custom with the values kept. Example: gray [1 0] is Reversed, while RGB [0 1 1 0 0 1] is
        /// Custom. A wrong size or non-numeric entry only logs a warning.
        /// </summary>
        private void SetDecodeArray(StreamObject imageStream)
        {
            PDFObject decodeObj = imageStream.StreamDictionary.GetValue("Decode");
            if (decodeObj == null || decodeObj.ObjType != PDFObject.ObjectType.Array)
                decodeObj = imageStream.StreamDictionary.GetValue("D");

            if (decodeObj == null || decodeObj.ObjType != PDFObject.ObjectType.Array)
                return;//Default to empty array later on

            ArrayObject decParray = (ArrayObject)decodeObj;

            // An indexed image has one component whatever its base space is, so its Decode holds a
            // single pair.
            int numComps = m_colorSpace.Value == ColorSpaceValue.Indexed ? 1 : m_colorSpace.ColorComponentCount;

            if (decParray.Count != 2 * numComps)
            {
                Logger.Warn("Invalid size for image decode array");
                return;
            }

            m_decodeArray = new double[2 * numComps];

            bool decodeArrayOriginal = true;
            bool decodeArrayReversed = true;
            for (int i = 0; i < numComps; i++)
            {
                if (decParray[2 * i].ObjType != PDFObject.ObjectType.Numeric || decParray[2 * i + 1].ObjType != PDFObject.ObjectType.Numeric)
                {
                    Logger.Warn("Invalid image decode array");
                    return;
                }
                m_decodeArray[2 * i] = ((NumericObject)decParray[2 * i]).Val;
                m_decodeArray[2 * i + 1] = ((NumericObject)decParray[2 * i + 1]).Val;
                if (m_decodeArray[2 * i] != 0 || m_decodeArray[2 * i + 1] != 1)
                    decodeArrayOriginal = false;
                if (m_decodeArray[2 * i] != 1 || m_decodeArray[2 * i + 1] != 0)
                    decodeArrayReversed = false;
            }
            if (decodeArrayOriginal)
            {
                m_decodeArray = null;
                return;
            }
            if (decodeArrayReversed)
            {
                m_decodeArray = null;
                m_decodeType = DecodeType.Reversed;
                return;
            }
            m_decodeType = DecodeType.Custom;
        }
        /// <summary>
        /// After reading Decode, BlackIs1 acts as an extra inversion. On top of a Default decode it
        /// gives Reversed, and on top of anything else it resets to Default. Example: BlackIs1 with
        /// Decode [1 0] cancels out to no remapping.
        /// </summary>
        private void SetDecodeArray(StreamObject imageStream, PDFDocument document)
        {
            PDFObject imageColorSpace = imageStream.StreamDictionary.GetValue("ColorSpace");
            if (imageColorSpace != null && imageColorSpace.ObjType == PDFObject.ObjectType.IndirectReference)
                imageColorSpace = document.GetPdfObject(imageColorSpace);

            SetDecodeArray(imageStream);

            if (m_blackIs1)//Only apply to Group 4 encoded images
            {
                if (m_decodeType == DecodeType.Default)
                    m_decodeType = DecodeType.Reversed;
                else
                    m_decodeType = DecodeType.Default;
            }
        }
        /// <summary>
        /// Reads ImageMask, or IM as a fallback. bool.Parse accepts "true" or "false" in any case
        /// and throws FormatException for any other identifier text.
        /// </summary>
        private bool ImageIsMask(StreamObject imageStream)
        {
            PDFObject isMask = imageStream.StreamDictionary.GetValue("ImageMask");
            if (isMask == null)
                isMask = imageStream.StreamDictionary.GetValue("IM");
            return (isMask != null && bool.Parse(((IdentObject)isMask).value));
        }
        /// <summary>
        /// Only an indirect reference to a stream counts as a mask. An SMask is tried first, and
        /// Mask only when there is no usable SMask, so array-form Mask values are not used. Each
        /// mask is built as its own PDFImage with a null graphic state.
        /// </summary>
        private void ParseImageMasks(StreamObject imageStream, PDFDocument doc, PDFResources pageResources)
        {
            PDFObject maskObj = imageStream.StreamDictionary.GetValue("SMask");
            PDFObject mask = null;
            if (maskObj != null && maskObj.ObjType == PDFObject.ObjectType.IndirectReference)
                mask = doc.GetPdfObject(maskObj);
            if (mask != null && mask.ObjType == PDFObject.ObjectType.Stream)
            {
                m_imageSoftMask = new PDFImage((StreamObject)mask, doc, pageResources, null);
            }
            else
            {
                maskObj = imageStream.StreamDictionary.GetValue("Mask");
                if (maskObj != null && maskObj.ObjType == PDFObject.ObjectType.IndirectReference)
                    mask = doc.GetPdfObject(maskObj);

                if (mask != null && mask.ObjType == PDFObject.ObjectType.Stream)
                    m_imageMask = new PDFImage((StreamObject)mask, doc, pageResources, null);
            }
        }
        /// <summary>
        /// Releases the output bitmap and both mask images. The masks dispose their own bitmaps in
        /// turn.
        /// </summary>
        public void Dispose()
        {
            if (m_theBitmap != null) m_theBitmap.Dispose();
            if (m_imageMask != null) m_imageMask.Dispose();
            if (m_imageSoftMask != null) m_imageSoftMask.Dispose();
        }
        #endregion
        #endregion
    }
}
