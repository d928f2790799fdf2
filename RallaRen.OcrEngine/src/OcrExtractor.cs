/*
 * Public entry point that OCRs a bitmap and returns the recognised words as an XML fragment
 * stream, placed with an optional transform. A null image gives an empty stream, and a missing or
 * nonexistent base directory falls back to the one in the settings.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using RallaRen.DocumentConversion;

namespace RallaRen.OcrEngine
{
    public static class OCRExtractor
    {
        static OCRExtractor()
        {
        }

        public static Stream ExtractOCR(Bitmap image, string fontId, SettingsScope ss, string tessnetBaseDir = null)
        {
            // The identity matrix keeps word positions in image pixel coordinates.
            return ExtractOCR(image, new Matrix(1, 0, 0, 1, 0, 0), fontId, ss, tessnetBaseDir);
        }

        public static Stream ExtractOCR(Bitmap image, Matrix matrixTransform, string fontId, SettingsScope ss, string tessnetBaseDir = null)
        {
            if (image == null)
            {
                return new MemoryStream();
            }

            if (string.IsNullOrEmpty(tessnetBaseDir) || (!Directory.Exists(tessnetBaseDir)))
            {
                tessnetBaseDir = ss.TessnetBaseDir;
            }

            OCRHandler ocrHandler = new OCRHandler();

            Logger.Debug("Tessnet base dir is: " + tessnetBaseDir);

            ocrHandler.Extract(image, tessnetBaseDir, ss);
            return ocrHandler.Write(matrixTransform, fontId);
        }
    }
}
