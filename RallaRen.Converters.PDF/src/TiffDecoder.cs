/*
 * Wraps CCITT fax-encoded image data from a PDF stream in a little-endian TIFF header so it can be
 * read as a TIFF file. DecodeTiff picks a DecodeParms dictionary, reads K to choose Group 3 or
 * Group 4, and fills one IFD with width, height, bit depth and strip tags. The header is
 * serialised and prepended to the unchanged data. The strip offset is computed from the number of
 * tags actually written, so that it points just past the header.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace RallaRen
{
    class TiffDecoder
    {
        public static byte[] DecodeTiff(DictionaryObject imageInfo, byte[] data, int length, PDFDocument doc)
        {
            DictionaryObject decodeParams = null;
            // When DecodeParms is an array, the first dictionary with at least one entry is kept.
            // Otherwise a direct or indirect dictionary is used.
            ArrayObject decodeParamAlt = doc.GetPdfObject(imageInfo.GetValue("DecodeParms")) as ArrayObject;
            if (decodeParamAlt != null)
            {
                decodeParams = decodeParamAlt[0] as DictionaryObject;
                if (decodeParamAlt.Count > 1)
                {
                    for (int k = 1; k < decodeParamAlt.Count; k++)
                    {
                        if (decodeParams == null || decodeParams.Value.Count == 0)
                        {
                            decodeParams = decodeParamAlt[k] as DictionaryObject;
                        }
                    }
                }		
            }
            else
            {
                decodeParams = doc.GetPdfObject(imageInfo.GetValue("DecodeParms")) as DictionaryObject;
            }
            
            //Create tiff header
            TiffHeader tiffHeader = new TiffHeader();
            IFD ifd = new IFD();
            ifd.NextIDFOffset = 0;
            //NewSubfileType (LONG)
            ifd.AddTag(254, 4, 1, 2);

            // A width, height or bit depth of zero leaves that tag out, and the strip offset
            // shrinks to match.
            int width = imageInfo.GetWidth(doc);
            if (width != 0)
            {
                //ImageWidth (LONG)
                ifd.AddTag(256, 4, 1, width);
            }
            int height = imageInfo.GetHeight(doc);
            if (height != 0)
            {
                //ImageLength (LONG)
                ifd.AddTag(257, 4, 1, height);
            }
            int bitsPerComponent = imageInfo.BitsPerComponent();
            if (bitsPerComponent != 0)
            {
                //BitsPerSample (SHORT)
                ifd.AddTag(258, 3, 1, bitsPerComponent);
            }

            int K = 0;
            if (decodeParams != null)
            {
                PDFObject kObject = decodeParams.GetValue("K");
                if (kObject != null)
                {
                    //get K value if it exists
                    K = (int)((NumericObject)kObject).Val;
                }
            }
            //CCITT Tiff compression
            int compression;
            // K below zero selects Group 4 (compression 4), while 0 or above selects Group 3
            // (compression 3).
            if (K < 0)
            {
               //Group 4 
              compression = 4; 
            }
            else
            {
              //Group 3   
              compression = 3; 
            }
            //Compression (SHORT)
            ifd.AddTag(259, 3, 1, compression);

            // PhotometricInterpretation 0 means WhiteIsZero.
            int photoMetric = 0;
            //PhotometricInterpretation (SHORT)
            ifd.AddTag(262, 3, 1, photoMetric);

            int fillOrder = 1;
            //FillOrder (SHORT)
            ifd.AddTag(266, 3, 1, fillOrder);

            int modelOffset = 341;
            //Model (ASCII)
            ifd.AddTag(272, 2, 13, modelOffset);

            // The header is 8 bytes, plus a 2-byte count, 15 tags of 12 bytes and a 4-byte
            // next-IFD offset, which totals 194. Each omitted tag removes 12, so a missing width
            // gives 182, and the data starts right after the header.
            int stripOffsets = 194 - 12 * ((width == 0 ? 1 : 0) + (height == 0 ? 1 : 0) + (bitsPerComponent == 0 ? 1 : 0));
            //StripOffsets (LONG)
            ifd.AddTag(273, 4, 1, stripOffsets);

            int orientation = 1;
            //Orientation (SHORT)
            ifd.AddTag(274, 3, 1, orientation);

            int samplesPerPixel = 1;
            //SamplesPerPixel (SHORT)
            ifd.AddTag(277, 3, 1, samplesPerPixel);

            //RowsPerStrip (LONG) - the whole image is a single strip
            ifd.AddTag(278, 4, 1, height);
            
            //StripByteCounts (LONG) - number of bytes in the strip (compressed)
            ifd.AddTag(279, 4, 1, length);

            // For Group 3, the value 1 sets the two-dimensional coding bit when K is positive. For
            // Group 4, K is negative, so the value is 0.
            int t6Options = K > 0 ? 1 : 0;
            //T4Options for Group 3, T6Options for Group 4 (LONG)
            ifd.AddTag((short)(compression == 3 ? 292 : 293), 4, 1, t6Options);

            // ResolutionUnit 2 means inches.
            int resolutionUnit = 2;
            //ResolutionUnit (SHORT)
            ifd.AddTag(296, 3, 1, resolutionUnit);

			tiffHeader.IFD = ifd;
            byte[] tiffData = tiffHeader.getHeaderData();

            // Puts the header bytes first and the data bytes after them.
            byte[] whole = new byte[tiffData.Length + data.Length];
            tiffData.CopyTo(whole, 0);
            data.CopyTo(whole, tiffData.Length);

            return whole;
        }

        /// <summary>
        /// Returns the first installed encoder whose MIME type matches exactly, or null.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            foreach(ImageCodecInfo info in ImageCodecInfo.GetImageEncoders()){
                if(info.MimeType==mimeType)
                {
                    return info;
                }
            }
            return null;
        }
    }
}
