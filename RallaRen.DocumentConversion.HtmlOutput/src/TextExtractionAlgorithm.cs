using RallaRen.Silverlight;
using RallaRen.WPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// A class that writes the text elements of a page as positioned HTML spans.
    /// </summary>
    internal static class TextExtractionAlgorithm
    {
        /// <summary>
        /// Text extraction that output text positions based on the Visual Tree Element positions
        /// </summary>
        /// <param name="xmlWriter"></param>
        /// <param name="page"></param>
        /// <param name="isTextVisible"></param>
        public static void WriteTextElementsFromVisualTree(XmlWriter xmlWriter, FixedDocumentPage page, bool isTextVisible)
        {
            List<ISelectable> selectableObjects = page.SelectableObjects;

            foreach (ISelectable item in selectableObjects)
            {
                if (item.VisualElement is TextBlock)
                {
                    // The casted item is passed with an empty Rect, so the bounding box is not
                    // taken from this rectangle but from the transform worked out while writing.
                    TextElement textElement = new TextElement(item as Text, new Rect());
                    WriteTextElement(xmlWriter, page, isTextVisible, textElement);
                }
            }

        }

        /// <summary>
        /// Outputs the specified text element.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        /// <param name="page">The page.</param>
        /// <param name="isTextVisible">if set to <c>true</c> [is text visible].</param>
        /// <param name="textElement">The text element.</param>
        public static void WriteTextElement(XmlWriter xmlWriter, FixedDocumentPage page, bool isTextVisible, VisualElement textElement)
        {
            TextBlock textBlock = textElement.Visual as TextBlock;
            // The id "BBox_" plus this number ties the outer span to its text element, so two
            // elements sharing a TextId would give two spans with the same id.
            int textId = (textElement as TextElement).TextId;

            HtmlTag bboxSpanTag = new HtmlTag("span");
            bboxSpanTag.AddAttribute("id", "BBox_" + textId);

            // The as-cast yields null when the transform to the page is not a plain
            // MatrixTransform, and the Matrix access below would then throw.
            MatrixTransform textTransform = textBlock.TransformToVisual(page) as MatrixTransform;
            double fontSize = textBlock.FontSize;
            bboxSpanTag.AddAttribute("class", "BBox");
            // The rescale must run before the matrix is written as the style and before the font
            // size is formatted, because it changes both.
            RescaleFont(ref textTransform, ref fontSize); // Some re-scaling may need to be done depending on the transformation
            bboxSpanTag.AddAttribute("style", XmlWriterHelper.MatrixToString(textTransform.Matrix));

            bboxSpanTag.StartTag(xmlWriter);

            HtmlTag tspanTag = new HtmlTag("span");
            tspanTag.AddAttribute("class", "TSpan");

            StringBuilder textPropertiesStyle = new StringBuilder();
            textPropertiesStyle.Append(GetFontSizeStyle(textBlock, fontSize));
            // When text is not visible, no colour is written, so the TSpan class rule's
            // transparent colour applies and the text stays selectable but unseen.
            if (isTextVisible)
            { textPropertiesStyle.Append(GetTextColorStyle(textBlock)); }
            textPropertiesStyle.Append(GetTextDecorationsStyle(textBlock));

            // Have an <a> if we have hyperlink
            if (textElement.HyperlinkInfo.IsHyperlink)
                HtmlUtils.AddHyperlinkInfo(textElement, tspanTag, textPropertiesStyle);

            tspanTag.AddAttribute("style", textPropertiesStyle.ToString());
            tspanTag.StartTag(xmlWriter);


            // Special characters are encoded first because the text goes out as raw data and is
            // not escaped by the XML writer.
            string htmlEncodedSpecialChars = HtmlUtils.HtmlEncodeSpecialChars(textBlock.Text);
            tspanTag.WriteRawData(xmlWriter, htmlEncodedSpecialChars);

            // The inner span closes before the outer one so the tags nest correctly.
            tspanTag.EndTag(xmlWriter);

            bboxSpanTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// Gets the font size style.
        /// </summary>
        /// <param name="textBlock">The text block.</param>
        /// <param name="fontSize">Size of the font.</param>
        /// <returns></returns>
        private static string GetFontSizeStyle(TextBlock textBlock, double fontSize)
        {
            StringBuilder styleBuilder = new StringBuilder();
            styleBuilder.AppendFormat("font-family:{0};",
                textBlock.FontFamily);
            styleBuilder.AppendFormat("font-weight:{0};",
                textBlock.FontWeight);
            styleBuilder.AppendFormat("font-style:{0};",
                textBlock.FontStyle);
            styleBuilder.AppendFormat(CultureInfo.InvariantCulture, "font-size:{0}px;",
                fontSize);

            return styleBuilder.ToString();
        }

        /// <summary>
        /// Gets the color of the text style.
        /// </summary>
        /// <param name="textBlock">The text block.</param>
        /// <returns></returns>
        private static string GetTextColorStyle(TextBlock textBlock)
        {
            StringBuilder styleBuilder = new StringBuilder();
            System.Windows.Media.Color color = new System.Windows.Media.Color();
            var val = ColorConverter.ConvertFromString(textBlock.Foreground.ToString());
            if (val != null) color = (System.Windows.Media.Color)val;
            // Integer division makes this true only when alpha is exactly 255; for example, 254 /
            // 255 gives 0, so such a colour falls to the rgba branch.
            if ((color.A / 255) == 1)
            {
                styleBuilder.AppendFormat("color:rgb({0},{1},{2});", color.R, color.G, color.B);
            }
            else if (color.A > 0)
            {
                // The invariant culture keeps the alpha fraction's decimal point a dot, for
                // example 128 gives 0.50196..., so the CSS stays valid under comma-decimal
                // locales.
                styleBuilder.AppendFormat(CultureInfo.InvariantCulture, "color:rgba({0},{1},{2},{3});", color.R, color.G, color.B, color.A / 255.0);
            }
            else
            {
                styleBuilder.Append("color:transparent;");
            }
            return styleBuilder.ToString();
        }

        /// <summary>
        /// Gets the text decorations style.
        /// </summary>
        /// <param name="textBlock">The text block.</param>
        /// <returns></returns>
        private static string GetTextDecorationsStyle(TextBlock textBlock)
        {
            StringBuilder styleBuilder = new StringBuilder();

            // Each check compares the whole collection against one stock decoration, so combined
            // decorations match none of them and write nothing.
            if (textBlock.TextDecorations.Equals(System.Windows.TextDecorations.Underline) || textBlock.TextDecorations.Equals(System.Windows.TextDecorations.Baseline))
            {
                styleBuilder.Append("text-decoration:underline;");
            }
            if (textBlock.TextDecorations.Equals(System.Windows.TextDecorations.OverLine))
            {
                styleBuilder.Append("text-decoration:overline;");
            }
            if (textBlock.TextDecorations.Equals(System.Windows.TextDecorations.Strikethrough))
            {
                styleBuilder.Append("text-decoration:line-through;");
            }

            return styleBuilder.ToString();
        }

        /// <summary>
        /// Edits the transform and the font size so that the text bounding boxes can be draw correctly.
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="fontSize"></param>
        private static void RescaleFont(ref System.Windows.Media.MatrixTransform transform, ref double fontSize)
        {
            // The identity case, with no scale, skew or rotation, is left as it is.
            if (transform.Matrix.M11 != 1 || transform.Matrix.M12 != 0 || transform.Matrix.M21 != 0 || transform.Matrix.M22 != 1)
            {
                // Some re-scaling is needed
                if (transform.Matrix.M12 == 0 && transform.Matrix.M21 == 0 && transform.Matrix.M11 > 0 && transform.Matrix.M22 > 0)
                {
                    // Just a plain scale
                    Matrix m = new Matrix(transform.Matrix.M11, transform.Matrix.M12, transform.Matrix.M21, transform.Matrix.M22, transform.Matrix.OffsetX, transform.Matrix.OffsetY);
                    // With a pure positive scale, the vertical factor moves into the font size and
                    // the horizontal factor is kept relative to it. For example, M11=2, M22=4 and
                    // size 10 give size 40, M11=0.5 and M22=1.
                    fontSize = fontSize * m.M22;
                    m.M11 /= m.M22;
                    m.M22 = 1;
                    transform = new MatrixTransform(m);
                }
                // Text written opposite to the reading order (bottom to top)
                if ((transform.Matrix.M12 < 0 && transform.Matrix.M21 > 0) || (transform.Matrix.M12 > 0 && transform.Matrix.M21 < 0))
                {
                    // Text written opposite to the reading order (bottom to top)
                    Matrix m = new Matrix(transform.Matrix.M11, transform.Matrix.M12, transform.Matrix.M21, transform.Matrix.M22, transform.Matrix.OffsetX, transform.Matrix.OffsetY);
                    // This second check reads the matrix as updated by the branch above. With a
                    // rotation θ scaled by s, M12=s·sinθ and M21=-s·sinθ, so each division
                    // recovers that axis's scale and the font size takes s1.
                    var angle = Math.Atan2(transform.Matrix.M21, transform.Matrix.M11);
                    var s1 = m.M12 / -Math.Sin(angle);
                    var s2 = m.M21 / Math.Sin(angle);
                    fontSize = fontSize * s1;
                    m.M11 /= s1;
                    m.M12 /= s1;
                    m.M21 /= s2;
                    m.M22 /= s2;
                    transform = new MatrixTransform(m);

                }
            }
        }
    }
}
