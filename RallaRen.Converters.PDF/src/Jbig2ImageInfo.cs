using System;
using System.Collections.Generic;
using System.Drawing;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// Collects what is needed to write a JBIG2 image as-is: the raw bytes, the optional globals
    /// stream, the size and the two colours.
    /// </summary>
    class Jbig2ImageInfo
    {
        private byte[] m_imageBytes;
        private byte[] m_globalData;

        public byte[] ImageBytes
        {
            get { return m_imageBytes; }
        }
        public byte[] GlobalData
        {
            get { return m_globalData; }
        }

        /// <summary>
        /// The width of the image, in samples.
        /// </summary>
        private int m_width;
        /// <summary>
        /// The height of the image, in samples.
        /// </summary>
        private int m_height;

        /// <summary>
        /// The width of the image, in samples.
        /// </summary>
        public int Width
        {
            get { return m_width; }
        }

        /// <summary>
        /// The height of the image, in samples.
        /// </summary>
        public int Height
        {
            get { return m_height; }
        }

        /// <summary>
        ///  indicates if the image data has been encoded using a reversed Deccode Array as:
        ///  [1, 0] for images that have 1 as 'white' pixels, and [0, 1] if the coding is "black is 1".
        ///
        /// Currently, we do not support a arbitrary Decode arrays of the form [a, b] where a != b and 
        /// neither a && b are {0, 1} or {1, 0}.
        /// </summary>
        bool m_reversedDecode;

        /// <summary>
        /// indicates whether an Image has a Soft mask ( /SMask) key in it's dictionary.
        /// Images that have this key are not written directly.
        /// </summary>
        bool m_hasMask;

        /// <summary>
        /// Is true if the image can be used as a Soft Mask or a Hard mask, that is on keying the pixels of the base image out when it's painted.
        ///  The ImageMask or IM key is used to get this info from the dictionary
        /// </summary>
        bool m_isMask;

        bool m_isJbig2Image;
        System.Drawing.Color m_backColor = System.Drawing.Color.White;
        public System.Drawing.Color BackColor
        {
            get { return m_backColor; }
        }

        System.Drawing.Color m_foreColor = System.Drawing.Color.Black;
        public System.Drawing.Color ForeColor
        {
            get { return m_foreColor; }
        }

        private Jbig2ImageInfo(StreamObject imageStream, PDFDocument pdfDocument, System.Drawing.Color crtColor)
        {
            //Read the image length from the Stream Dictionary
            int imageLength = 0;
            PDFObject lengthObj = imageStream.StreamDictionary.GetValue("Length");
            if (lengthObj != null)
            {
                if (lengthObj.ObjType == PDFObject.ObjectType.Numeric)
                {
                    // Length may be a direct number or an indirect reference; a missing Length
                    // passes 0 to the decompressor.
                    imageLength = (int)(((NumericObject)imageStream.StreamDictionary.GetValue("Length")).Val);
                }
                else
                {
                    imageLength = (int)(((NumericObject)pdfDocument.GetPdfObject(lengthObj)).Val);
                }
            }

            PDFStreamEncoding encoding;
            m_imageBytes = PDFDecompressor.DecompressObject(imageStream, imageLength, pdfDocument, out encoding, false);
            // Any stream not encoded as JBIG2 makes the object unusable, and the factory returns
            // null for it.
            if (encoding != PDFStreamEncoding.JBIG2Image)
            {
                m_imageBytes = null;
                return;
            }
            m_isJbig2Image = true;

            //Fetch the decode parameters
            PDFObject decodeParmsObj = imageStream.StreamDictionary != null ?
                imageStream.StreamDictionary.GetValue("DecodeParms") : null;
            if (decodeParmsObj != null && decodeParmsObj is IndirectRef)
            {
                decodeParmsObj = pdfDocument.GetPdfObject(decodeParmsObj);
            }
            if (decodeParmsObj != null && decodeParmsObj is DictionaryObject)
            {
                PDFObject jbig2GlobalsObj = ((DictionaryObject)decodeParmsObj).GetValue("JBIG2Globals");
                if (jbig2GlobalsObj is IndirectRef)
                {
                    jbig2GlobalsObj = pdfDocument.GetPdfObject(jbig2GlobalsObj);
                }

                if (jbig2GlobalsObj != null && jbig2GlobalsObj is StreamObject)
                {
                    int globalDataLength = 0;
                    PDFObject globalLengthObj = ((StreamObject)jbig2GlobalsObj).StreamDictionary.GetValue("Length");
                    if (globalLengthObj != null)
                    {
                        if (globalLengthObj.ObjType == PDFObject.ObjectType.Numeric)
                        {
                            globalDataLength = (int)(((NumericObject)(((StreamObject)jbig2GlobalsObj).StreamDictionary)
                                                        .GetValue("Length")).Val);
                        }
                        else
                        {
                            globalDataLength = (int)(((NumericObject)pdfDocument.GetPdfObject(globalLengthObj)).Val);
                        }
                    }

                    // Without a valid globals stream, GlobalData stays null and only the page
                    // bytes are available.
                    m_globalData = PDFDecompressor.DecompressObject(jbig2GlobalsObj as StreamObject, globalDataLength);
                }
                else
                {
                    Logger.Warn("Invalid DecodeParms parameter for JBIG2 Image");
                }
            }

            //Try to read the Width and Height and their abbreviated variants W and H
            PDFObject widthObj = imageStream.StreamDictionary.GetValue("Width");
            if (widthObj == null)
            {
                // Throws if neither Width nor W is present or numeric; Height and H behave the
                // same.
                m_width = (int)(((NumericObject)imageStream.StreamDictionary.GetValue("W")).Val);
            }
            else
            {
                if (widthObj is IndirectRef)
                {
                    widthObj = pdfDocument.GetPdfObject(widthObj);
                }
                m_width = (int)(((NumericObject)widthObj).Val);
            }

            PDFObject heightObj = imageStream.StreamDictionary.GetValue("Height");
            if (heightObj == null)
            {
                m_height = (int)(((NumericObject)imageStream.StreamDictionary.GetValue("H")).Val);
            }
            else
            {
                if (heightObj is IndirectRef)
                {
                    heightObj = pdfDocument.GetPdfObject(heightObj);
                }
                m_height = (int)(((NumericObject)heightObj).Val);
            }

            PDFObject decodeObj = imageStream.StreamDictionary.GetValue("Decode");
            // The abbreviated D key is tried when Decode is absent or not an array.
            if (decodeObj == null || decodeObj.ObjType != PDFObject.ObjectType.Array)
            {
                decodeObj = imageStream.StreamDictionary.GetValue("D");
            }
            if (decodeObj != null && decodeObj.ObjType == PDFObject.ObjectType.Array && ((ArrayObject)decodeObj).Count == 2)
            {
                ArrayObject decodeArray = (ArrayObject)decodeObj;
                double[] doubleDecode = new double[2];
                bool isDefaultDecode = true;
                bool isReversedDecode = true;
                if (decodeArray[0].ObjType != PDFObject.ObjectType.Numeric
                    || decodeArray[1].ObjType != PDFObject.ObjectType.Numeric)
                {
                    Logger.Warn("Invalid image decode array");
                    // This return skips the mask and SMask checks below, so such an image keeps
                    // the white back and black fore colours and counts as having no mask.
                    return;
                }

                doubleDecode[0] = ((NumericObject)decodeArray[0]).Val;
                doubleDecode[1] = ((NumericObject)decodeArray[1]).Val;
                if (doubleDecode[0] != 0 || doubleDecode[1] != 1)
                {
                    isDefaultDecode = false;
                }

                if (doubleDecode[0] != 1 || doubleDecode[1] != 0)
                {
                    isReversedDecode = false;
                }

                // Only [0 1] and [1 0] are understood. Any other pair is logged and treated as not
                // reversed.
                if (isDefaultDecode)
                {
                    doubleDecode = null;
                    m_reversedDecode = false;
                }
                else if (isReversedDecode)
                {
                    doubleDecode = null;
                    m_reversedDecode = true;
                }
                else
                {
                    Logger.Warn("Unsupported Decode array for JBIG2 image");
                }
            }

            //Check for a SMask (Soft mask) key in the stream dictionary
            if (imageStream.StreamDictionary.GetValue("SMask") != null)
            {
                m_hasMask = true;
            }

            PDFObject imageMaskObj = imageStream.StreamDictionary.GetValue("ImageMask");
            if (imageMaskObj == null)
            {
                imageMaskObj = imageStream.StreamDictionary.GetValue("IM");
            }
            if (imageMaskObj != null)
            {
                // The IM value must be an identifier whose text parses as a bool; any other text
                // leaves m_isMask false.
                bool.TryParse(((IdentObject)imageMaskObj).value, out m_isMask);
            }

            // A stencil mask paints set pixels in the current fill colour over a transparent
            // background.
            if (m_isMask)
            {
                m_backColor = System.Drawing.Color.Transparent;
                m_foreColor = crtColor;
            }

            // A reversed decode swaps the colours after the mask step, so a reversed mask paints
            // the background in the fill colour and leaves the foreground transparent.
            if (m_reversedDecode)
            {
                Color temp = m_backColor;
                m_backColor = m_foreColor;
                m_foreColor = temp;
            }
        }

        public static Jbig2ImageInfo GetJbig2ImageInfo(StreamObject imageStream, PDFDocument pdfDocument, System.Drawing.Color crtColor)
        {
            Jbig2ImageInfo jbig2ImageInfo = new Jbig2ImageInfo(imageStream, pdfDocument, crtColor);
            if (!jbig2ImageInfo.m_isJbig2Image)
            {
                return null;
            }

            if (CanWriteImageDirectly(jbig2ImageInfo))
            {
                return jbig2ImageInfo;
            }
            return null;
        }

        /// <summary>
        /// Images with a soft mask need compositing, so they are never written directly.
        /// </summary>
        private static bool CanWriteImageDirectly(Jbig2ImageInfo info)
        {
            if (info.m_hasMask)
            {
                return false;
            }

            return true;
        }
    }
}
