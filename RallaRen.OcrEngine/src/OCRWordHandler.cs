/*
 * Writes one OCR word as a text element. Its transform places it at the word box, and its font
 * size is chosen so the default font's text spans the box width. That size is the box width
 * divided by the summed default widths of the word's characters from OCRCharHandler, scaled by the
 * point-to-pixel factor and the default font size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml;

namespace RallaRen.OcrEngine
{
    internal class OCRWordHandler
    {
        private FontFamily m_fontFamily;

        public OCRWordHandler()
            : this(new FontFamily(OCRConstants.Values.DefaultFontFamily))
        {
        }

        private OCRWordHandler(FontFamily _fontFamily)
        {
            m_fontFamily = _fontFamily;
        }

        public void Write(Tessnet2Word word, XmlWriter writer, Matrix hostMatrix, string fontId)
        {
            // not writing ~ characters
            if (word.Text == "~")
                return;

            string text = word.Text;
            int right = word.Right;
            int left = word.Left;
            int top = word.Top;
            int bottom = word.Bottom;

            var charList = word.CharList;
            // Words without characters are skipped, since no width can be summed for them.
            if (charList == null || charList.Count == 0)
            {
                return;
            }

            // Measure word scaling
            OCRCharHandler charHandler = new OCRCharHandler();
            double sumCharWidth = 0;

            foreach (Tessnet2Character ch in charList)
            {
                sumCharWidth += charHandler.GetDefaultWidth(ch);
            }

            // If DefaultFontSize were 10, a 50-pixel-wide box whose characters sum to 25 gives
            // 1.34 × 10 × 2 = 26.8.
            double fontSize = OCRConstants.Values.POINTS_TO_PX * OCRConstants.Values.DefaultFontSize * ((right - left) / sumCharWidth);

            // A copy keeps the caller's matrix unchanged across words. Translate prepends by
            // default, so the word's left/top offset is in image coordinates before the host
            // transform applies.
            Matrix hostMatrixCopy = new Matrix(hostMatrix.Elements[0], hostMatrix.Elements[1], hostMatrix.Elements[2], hostMatrix.Elements[3], hostMatrix.Elements[4], hostMatrix.Elements[5]);
            hostMatrixCopy.Translate(left, top);

            // Write text element
            writer.WriteStartElement(OCRConstants.WriterTags.Text);
            writer.WriteAttributeString("xml", "space", "", "preserve");
            writer.WriteAttributeString("font", fontId);
            writer.WriteAttributeString("transform", string.Format("{0}, {1}, {2}, {3}, {4}, {5}", hostMatrixCopy.Elements[0], hostMatrixCopy.Elements[1], hostMatrixCopy.Elements[2], hostMatrixCopy.Elements[3], hostMatrixCopy.Elements[4], hostMatrixCopy.Elements[5]));
            writer.WriteAttributeString("font-size", fontSize.ToString());
            writer.WriteAttributeString("color", "00000000"); // replaces black with nothing

            // Place a space after
            writer.WriteString(text + " ");

            writer.WriteEndElement();
        }
    }
}
