/*
 * Decodes JBIG2 image data from a PDF stream into PNG bytes. It resolves DecodeParms, and then
 * JBIG2Globals inside it, through the document when they are indirect references. Only a globals
 * stream is decompressed, using a Length read directly or through an indirect reference. In every
 * other case a warning is logged and decoding continues with no globals. The library decoder
 * builds a Bitmap from the globals and the data. A null result throws CorruptedDataException;
 * otherwise the bitmap is saved as PNG and its bytes are returned.
 */
using O2S.Components.JBIG4NET;
using System;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;

namespace RallaRen
{
    class JBIG2Decoder
    {
        public static byte[] Decode(DictionaryObject streamDictionary, byte[] data, PDFDocument pdfDocument)
        {
            byte[] globalData = null;
            // A null stream dictionary leaves decodeParams null, so neither globals nor a warning
            // are produced.
            PDFObject decodeParams = streamDictionary == null ? null : streamDictionary.GetValue("DecodeParms");
            if (decodeParams != null && decodeParams is IndirectRef)
            {
                //If decodeParams are embedded as Indirect Reference, we make it direct access from Object stream
                decodeParams = pdfDocument.GetPdfObject(decodeParams);
            }
            //get the JBIG2 globals

            if (decodeParams != null && decodeParams is DictionaryObject)
            {
                DictionaryObject decodeDict = (DictionaryObject)decodeParams;

                PDFObject jbigGlobals = decodeDict.GetValue("JBIG2Globals");
                if (jbigGlobals != null && jbigGlobals is IndirectRef)
                {
                    jbigGlobals = pdfDocument.GetPdfObject(jbigGlobals);
                }
                // Reached with a DecodeParms dictionary but no JBIG2Globals entry, which also logs
                // the warning.
                if (jbigGlobals != null && jbigGlobals is StreamObject)
                {
                    int streamLength = 0;
                    PDFObject obj = ((StreamObject)jbigGlobals).StreamDictionary.GetValue("Length");
                    if (obj != null)
                    {
                        if (obj.ObjType == PDFObject.ObjectType.Numeric)
                        {
                            // A numeric Length is truncated to int. A missing Length leaves 0 for
                            // the decompressor.
                            streamLength = (int)((NumericObject)((StreamObject)jbigGlobals).StreamDictionary.GetValue("Length")).Val;
                        }
                        else
                        {
                            // A non-numeric Length is resolved through the document and must
                            // resolve to a NumericObject, or the cast throws.
                            streamLength = (int)((NumericObject)pdfDocument.GetPdfObject(obj)).Val;
                        }
                    }
                    // Decompress JBIG2Globals in case is a Stream Object.
                    globalData = PDFDecompressor.DecompressObject(jbigGlobals as StreamObject, streamLength);
                }
                else
                {
                    Logger.Warn("Invalid DecodeParms parameter for JBIG2 Image");
                }
            }

            // globalData may be null here; the using blocks dispose the bitmap and stream after
            // the bytes are copied out.
            using (Bitmap decodedImage = new JBig2Decoder().ConvertToBitmap(globalData, data))
            {
                if (decodedImage == null)
                {
                    throw new CorruptedDataException("JBig2 image data", null);
                }
                using (System.IO.MemoryStream outputMemoryStream = new System.IO.MemoryStream())
                {
                    decodedImage.Save(outputMemoryStream, ImageFormat.Png);
                    return outputMemoryStream.ToArray();
                }
            }
        }
    }
}
