/*
 * Writes each image painted on a page as an absolutely positioned drawing in the XML output.
 * XObject images go straight to PaintImage, while inline images are first cut out of the
 * content-stream text and parsed into a stream object. PaintImage decodes the image, builds a
 * matrix from pixels to output coordinates using the top graphic state, and flags images that
 * cover most of the page. It then stores the PNG through AddImageResource, writes the drawing and
 * img elements, and optionally appends OCR words. The resources can be swapped between calls, and
 * the two flags are only ever set to true here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.OcrEngine;

namespace RallaRen
{
    /// <summary>
    /// Paints image XObjects and inline images (ISO 32000-1, 8.9): each image is decoded through
    /// PDFImage, stored once as a PNG image resource and placed by a "drawing" that maps the
    /// image's unit square through the current transformation matrix. With OCR on, the words
    /// recognised in the image are written over it.
    /// </summary>
    internal class ImageProcessor
    {
        private readonly PDFDocument m_doc;
        /// <summary>
        /// Not readonly: SetResources replaces it, and each PDFImage created afterwards is given
        /// the new resources.
        /// </summary>
        private PDFResources m_resources;
        /// <summary>
        /// The page size is compared against the image bounds in the 90% coverage test, and the
        /// height also drives the y-flip matrix.
        /// </summary>
        private readonly float m_pageWidth;
        private readonly float m_pageHeight;
        private readonly bool m_doOcr;
        private readonly Document m_document;
        private readonly ResourcesHandler m_resourceHandler;

        public ImageProcessor(PDFDocument doc, PDFResources resources, float pageWidth, float pageHeight, bool doOcr, Document document, ResourcesHandler resourceHandler)
        {
            m_doc = doc;
            m_resources = resources;
            m_pageWidth = pageWidth;
            m_pageHeight = pageHeight;
            m_doOcr = doOcr;
            m_document = document;
            m_resourceHandler = resourceHandler;
        }

        public int RotationAngle { get; set; }

        /// <summary>
        /// Set once any image decodes to a bitmap; this class never clears it.
        /// </summary>
        public bool FoundImage { get; private set; }

        /// <summary>
        /// True when an image covering the page is painted over text already shown, as in a
        /// scanned page laid over its recognised text.
        /// </summary>
        public bool FoundImageOverlappingPageRisk { get; private set; }

        public void SetResources(PDFResources resources)
        {
            m_resources = resources;
        }

        public void ProcessAbsoluteImage(XmlWriter pen, StreamObject imageStream, Stack<GraphicState> states, bool foundNonTransparent, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            PaintImage(pen, imageStream, states, foundNonTransparent, ss, pageIndex);
        }

        /// <summary>
        /// Reads "key value ... ID data EI" from crtPos (just after BI), paints the image and leaves
        /// crtPos on the 'I' of EI.
        /// </summary>
        public void ProcessInlineImage(XmlWriter pen, string content, ref int crtPos, Stack<GraphicState> states, bool foundNonTransparent, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            // Searches from crtPos, just after BI, for ID standing alone. If it is missing, crtPos
            // moves to the last character, which skips the rest of the content.
            int idPos = IndexOfOperator(content, "ID", crtPos);
            if (idPos < 0)
            {
                crtPos = content.Length - 1;
                return;
            }
            // idPos+3 skips "ID" and the single whitespace character before the binary data.
            int dataStart = idPos + 3;
            int eiPos = IndexOfOperator(content, "EI", dataStart);
            if (eiPos < 0)
            {
                // With no EI, the data runs to the end of the content.
                eiPos = content.Length;
            }

            // The key/value text between BI and ID is wrapped in << >> and parsed by PDFReader.
            // Abbreviated keys such as W, H and BPC are kept, and DictionaryObject's image getters
            // accept them.
            byte[] dictBytes = GlobalConstants.DefaultEncoding.GetBytes("<<" + content.Substring(crtPos, idPos - crtPos) + ">>");
            DictionaryObject dict = new PDFReader(new MemoryStream(dictBytes)).ReadBlock() as DictionaryObject;
            // dataEnd drops the whitespace before EI, and Math.Max keeps the length non-negative.
            // For example, with ID at 10 and EI at 20, the data runs from 13 to 18, which is six
            // characters.
            int dataEnd = Math.Max(dataStart, eiPos - 1);
            // eiPos+1 leaves crtPos on the 'I' of EI, clamped to the last index.
            crtPos = Math.Min(eiPos + 1, content.Length - 1);
            if (dict == null)
            {
                return;
            }
            StreamObject stream = new StreamObject(dict);
            stream.Content = GlobalConstants.DefaultEncoding.GetBytes(content.Substring(dataStart, dataEnd - dataStart));
            PaintImage(pen, stream, states, foundNonTransparent, ss, pageIndex);
        }

        /// <summary>
        /// The position of an operator that stands alone between whitespace, or -1.
        /// </summary>
        private static int IndexOfOperator(string content, string op, int start)
        {
            for (int i = content.IndexOf(op, start); i >= 0; i = content.IndexOf(op, i + 1))
            {
                bool before = i == 0 || char.IsWhiteSpace(content[i - 1]);
                bool after = i + 2 >= content.Length || char.IsWhiteSpace(content[i + 2]);
                if (before && after)
                {
                    return i;
                }
            }
            return -1;
        }

        private void PaintImage(XmlWriter pen, StreamObject imageStream, Stack<GraphicState> states, bool foundNonTransparent, SettingsScope ss, int pageIndex)
        {
            GraphicState state = states.Peek();
            using (PDFImage image = new PDFImage(imageStream, m_doc, m_resources, state))
            {
                Bitmap bitmap = image.GetBitmap();
                // An image that cannot be decoded writes nothing and leaves FoundImage unchanged.
                if (bitmap == null)
                {
                    return;
                }
                FoundImage = true;

                // Image space puts the top-left pixel at (0, 1) of the unit square, which the
                // current transformation matrix maps onto the page (8.9.4).
                using (Matrix m = new Matrix(1f / bitmap.Width, 0, 0, -1f / bitmap.Height, 0, 1))
                using (Matrix page = new Matrix(1, 0, 0, -1, 0, m_pageHeight))
                {
                    // After appending the CTM, the matrix maps pixels to user space, and the
                    // bounds are measured there, before the page flip.
                    m.Multiply(state.CurrentTransform, MatrixOrder.Append);
                    RectangleF bounds = GetBounds(m, bitmap.Size);
                    // The coverage test needs both sides to reach 90% of the page, and it counts
                    // only when foundNonTransparent is set. On a 612x792 page, that means at least
                    // 550.8 by 712.8.
                    if (foundNonTransparent && bounds.Width >= m_pageWidth * 0.9f && bounds.Height >= m_pageHeight * 0.9f)
                    {
                        FoundImageOverlappingPageRisk = true;
                    }
                    // The y-flip from the page height and then the DPI adjustment make the
                    // transform attribute map pixels straight to output coordinates.
                    m.Multiply(page, MatrixOrder.Append);
                    m.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix, MatrixOrder.Append);

                    string resourceId = AddImageResource(bitmap, pageIndex);
                    // Elements come as m11, m12, m21, m22, dx, dy, and they are formatted with the
                    // invariant culture so the decimal separator is always a point.
                    float[] e = m.Elements;
                    pen.WriteStartElement("drawing");
                    pen.WriteAttributeString("width", bitmap.Width.ToString());
                    pen.WriteAttributeString("height", bitmap.Height.ToString());
                    pen.WriteAttributeString("pos", "absolute");
                    pen.WriteAttributeString("use-transform", bool.TrueString);
                    pen.WriteAttributeString("transform", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}, {4}, {5}", e[0], e[1], e[2], e[3], e[4], e[5]));
                    pen.WriteStartElement("img");
                    pen.WriteAttributeString("width", bitmap.Width.ToString());
                    pen.WriteAttributeString("height", bitmap.Height.ToString());
                    pen.WriteAttributeString("src", resourceId);
                    pen.WriteEndElement();
                    pen.WriteEndElement();

                    // OCR receives the full pixel-to-output matrix, so the recognised words line
                    // up over the drawn image.
                    if (m_doOcr)
                    {
                        WriteOcr(pen, bitmap, m, ss, pageIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the axis-aligned box around all four transformed corners, so rotated or flipped
        /// images still get the right extent. For example, a 100x50 image scaled by 2 gives
        /// (0,0)-(200,100).
        /// </summary>
        private static RectangleF GetBounds(Matrix m, Size size)
        {
            PointF[] corners = { new PointF(0, 0), new PointF(size.Width, 0), new PointF(0, size.Height), new PointF(size.Width, size.Height) };
            m.TransformPoints(corners);
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (PointF p in corners)
            {
                left = Math.Min(left, p.X);
                right = Math.Max(right, p.X);
                top = Math.Min(top, p.Y);
                bottom = Math.Max(bottom, p.Y);
            }
            return RectangleF.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Stores the image as PNG under one resource id per distinct image content.
        /// </summary>
        private string AddImageResource(Bitmap bitmap, int pageIndex)
        {
            byte[] png;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // The key comes from a hash of the PNG bytes, so identical images on any page get the
            // same id.
            int id = m_resourceHandler.GetOrCreateResourceKey("image:" + Resource.HashString(png));
            m_document.Resources.AddResource(id.ToString(), ResourceType.Image, png);
            // Each id is listed at most once per page.
            if (!m_resourceHandler.PageResourceIds[pageIndex].Contains(id))
            {
                m_resourceHandler.PageResourceIds_Add(pageIndex, id);
            }
            return id.ToString();
        }

        private void WriteOcr(XmlWriter pen, Bitmap bitmap, Matrix imageToPage, SettingsScope ss, int pageIndex)
        {
            // The default font's key is added to the page because the OCR words are written with
            // that font id. When the key is -1, nothing is added, but "-1" is still passed on.
            int fontId = m_resourceHandler.GetResourceKey(PDFFont.DefaultFont.Name);
            if (fontId != -1 && !m_resourceHandler.PageResourceIds[pageIndex].Contains(fontId))
            {
                m_resourceHandler.PageResourceIds_Add(pageIndex, fontId);
            }
            using (Stream ocr = OCRExtractor.ExtractOCR(bitmap, imageToPage, fontId.ToString(), ss))
            using (StreamReader reader = new StreamReader(ocr))
            {
                string words = reader.ReadToEnd();
                // WriteRaw does not escape its input, so the OCR output goes into the stream as
                // markup; empty output writes nothing.
                if (words.Length > 0)
                {
                    pen.WriteRaw(words);
                }
            }
        }
    }
}
