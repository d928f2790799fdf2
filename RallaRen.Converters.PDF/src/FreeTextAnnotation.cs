/*
 * Converts a PDF FreeText annotation into drawing and text elements for the XML output. The
 * constructor stores two things in fields: the border width from the BS dictionary, and the font
 * style from the RC rich text or, when RC is absent, from the DS string. Process must run before
 * Paint, because it sets the page height and the flipped page transform that Paint uses for the
 * frame. Paint wraps the Contents text to the rectangle width and writes a rectangle stroked in
 * the text colour and filled from the C colour array. It then swaps the transform for a
 * translation and writes the wrapped text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Drawing;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    class FreeTextAnnotation : AnnotationObject
    {
        /// <summary>
        /// Starts at 1 and is replaced only when the BS dictionary has a numeric W. It is
        /// subtracted twice from the wrap width and added to both text offsets.
        /// </summary>
        private float m_borderWidth = 1;
        /// <summary>
        /// Holds the parsed RC rich text; external resolution is switched off before loading.
        /// </summary>
        private XmlDocument m_RC = new XmlDocument();
        private string m_DA;
        private string m_DS;
        private Matrix m_transformMatrix;
        /// <summary>
        /// Starts at 792 and is overwritten by Process; Paint uses it to place the text baseline.
        /// </summary>
        private float m_pageHeight = 792;
        /// <summary>
        /// Starts with the FreeTextFontStyle defaults and is overwritten field by field by each
        /// style string parsed in ExtractFontInfo.
        /// </summary>
        FreeTextFontStyle Font = new FreeTextFontStyle();

        public FreeTextAnnotation(DictionaryObject obj, PDFDocument document) : base(obj, document)
        {
            if (obj == null) return;

            ParseBorder(obj, document);
            ExtractFontInfo(obj);
        }

        public override void Process(ResourcesHandler resourceHandler, RallaRen.DocumentConversion.InMemoryOutput.Document outputDocument, float pageHeight, System.Collections.Concurrent.ConcurrentDictionary<int, System.Collections.Generic.List<string>> pageBookmarksMap, int pageIndex)
        {
            m_pageHeight = pageHeight;
            // Flips the y axis so y maps to pageHeight - y; with pageHeight 792, a point at y=100
            // lands at 692. The DPI adjustment is then appended. Paint reads this matrix for the
            // frame, so calling Paint without Process fails on a null matrix.
            m_transformMatrix = new Matrix(1, 0, 0, -1, 0, pageHeight);
            m_transformMatrix.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix, MatrixOrder.Append);
        }

        public override void Paint(System.Xml.XmlWriter pen, PageContentProcessor annotationProcessor, RallaRen.DocumentConversion.InMemoryOutput.Document document, ResourcesHandler resourceHandler, RallaRen.DocumentConversion.SourceDocumentProfile profile, RallaRen.DocumentConversion.SettingsScope ss, int pageIndex)
        {
            Paint(pen);
        }

        public override void Paint(XmlWriter pen)
        {
            // A missing or malformed Rect parses to Rectangle.Empty, and then nothing is written.
            if (m_Rect == Rectangle.Empty) return;
            //Process line breaking according pdf specification
            string text = ApplyLineBreakingAlorithm();
            int width = m_Rect.Width;
            int height = m_Rect.Height;
            PDFPath path = new PDFPath(true, false, true);

            var converter = new ColorConverter();
            // Font.Color holds whatever followed the colon in the style string, or "#FF0000" by
            // default.
            Color textColor = (Color)converter.ConvertFromString(Font.Color);

            // Each of the first three C entries is scaled by 255 and truncated, so [1, 0.5, 0]
            // gives (255, 127, 0) at full alpha. The entries must be NumericObject, or the cast
            // throws. With fewer than three entries, the fill is white at alpha 1.
            var borderColor = m_C != null && m_C.Count >= 3 ? Color.FromArgb(255, (int)(255 * ((NumericObject)m_C[0]).Val), (int)(255 * ((NumericObject)m_C[1]).Val), (int)(255 * ((NumericObject)m_C[2]).Val)) : Color.FromArgb(1, 255, 255, 255);

            pen.WriteStartElement("graphic-state");
            pen.WriteStartElement("drawing");
            pen.WriteAttributeString("width", width.ToString());
            pen.WriteAttributeString("height", height.ToString());
            pen.WriteAttributeString("pos", "absolute");
            pen.WriteAttributeString("use-transform", true.ToString());
            pen.WriteAttributeString("transform", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}, {4}, {5}", m_transformMatrix.Elements[0], m_transformMatrix.Elements[1], m_transformMatrix.Elements[2], m_transformMatrix.Elements[3], m_transformMatrix.Elements[4], m_transformMatrix.Elements[5]));
            pen.WriteStartElement("path");

            path.DrawRectangle(m_Rect.X.ToString(), m_Rect.Y.ToString(), width.ToString(), height.ToString(), pen);

            pen.WriteStartElement("stroke");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", textColor.A.ToString());
            pen.WriteAttributeString("r", textColor.R.ToString());
            pen.WriteAttributeString("g", textColor.G.ToString());
            pen.WriteAttributeString("b", textColor.B.ToString());
            pen.WriteEndElement();
            pen.WriteStartElement("weight");
            // The stroke has width only when the Border array gave a positive width and the
            // wrapped text is not empty.
            pen.WriteAttributeString("val", m_hasBorder && !string.IsNullOrEmpty(text) ? m_borderWidth.ToString() : "0");
            pen.WriteEndElement();
            pen.WriteEndElement();

            pen.WriteStartElement("fill");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", borderColor.A.ToString());
            pen.WriteAttributeString("r", borderColor.R.ToString());
            pen.WriteAttributeString("g", borderColor.G.ToString());
            pen.WriteAttributeString("b", borderColor.B.ToString());
            pen.WriteEndElement();
            pen.WriteEndElement();

            pen.WriteEndElement();
            pen.WriteEndElement();

            // Example: a Font.Size of 12 gives 12 * 2059 / 2048, about 12.06.
            float size = Font.Size * 2059 / 2048;
            // Replaces the page transform with a translation to the inner top-left of the box.
            // With Rect X=72, Y=100, Height=50, page height 792 and border 1, the translation is
            // (73, 792 - 100 - 50 + 12.06 + 1 = 655.06). Because this overwrites the field,
            // Process has to run again before another Paint.
            m_transformMatrix = new Matrix(1, 0, 0, 1, m_Rect.X + m_borderWidth, m_pageHeight -m_Rect.Y - m_Rect.Height + size + m_borderWidth);
            m_transformMatrix.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix, MatrixOrder.Append);

            pen.WriteStartElement("text");
            pen.WriteAttributeString("color", Font.Color);
            pen.WriteAttributeString("font", string.Empty);
            pen.WriteAttributeString("font-size", Font.Size.ToString());
            pen.WriteAttributeString("font-stretch", Font.Stretch);
            pen.WriteAttributeString("font-style", Font.Style);
            pen.WriteAttributeString("text-align", Font.TextAling);
            pen.WriteAttributeString("font-weight", Font.Weight);
            if (!string.IsNullOrEmpty(Font.TextDecoration))
            {
                // Underline gets its own attribute and is removed from the stored decoration
                // string. Later paints of the same object therefore no longer see it.
                if (Font.TextDecoration.Contains("underline"))
                {
                    pen.WriteAttributeString("underline", "true");
                    Font.TextDecoration = Font.TextDecoration.Replace("underline", string.Empty);
                }
                pen.WriteAttributeString("text-decoration", Font.TextDecoration);
            }
            pen.WriteAttributeString("use-transform", true.ToString());
            pen.WriteAttributeString("transform", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}, {4}, {5}", m_transformMatrix.Elements[0], m_transformMatrix.Elements[1], m_transformMatrix.Elements[2], m_transformMatrix.Elements[3], m_transformMatrix.Elements[4], m_transformMatrix.Elements[5]));
            // Removes control characters other than tab, CR and LF, because most C0 control
            // characters are not allowed in XML 1.0 text.
            string final = Regex.Replace(text, @"[\p{Cc}-[\t\r\n]]+", string.Empty);
            pen.WriteString(final);
            pen.WriteEndElement();
            pen.WriteEndElement();
        }

        /// <summary>
        /// Check http://www.adobebook.com/product/portable-document-format/freetext-annotations/
        /// </summary>
        private string ApplyLineBreakingAlorithm()
        {
            // Only "\r" splits paragraphs here, so a "\n" stays inside a line. m_Contents defaults
            // to an empty string, which gives a single empty paragraph.
            string[] lines = m_Contents.Split(new[] { "\r" }, StringSplitOptions.None);
            var result = new List<string>();
            // Converts the point size by dividing by LayoutInfo.POINTS_TO_PX before measuring, and
            // the space width is measured once for all lines.
            float fontSize = Font.Size / LayoutInfo.POINTS_TO_PX;
            Font font = new Font(Font.Family, fontSize);
            SizeF sizeOfSpace = LayoutInfo.MeasureText(" ", font);
            foreach (var lineText in lines)
            {
                // The wrap width is the rectangle width minus the border on both sides; for
                // example, a width of 200 with border 1 gives 198.
                LineBreakingAlgorithmUtils engine = new LineBreakingAlgorithmUtils(lineText, m_Rect.Width - 2 * m_borderWidth, true, false, false, true, font, sizeOfSpace);
                string paragraph = string.Empty;
                // The do-while calls GetNextLine at least once, so an empty paragraph still adds
                // one entry.
                do
                {
                    var line = engine.GetNextLine();
                    if (string.IsNullOrEmpty(paragraph))
                    {
                        paragraph = line ;
                    }
                    else
                    {
                        paragraph = string.Format("{0}\r{1}",paragraph, line);
                    }
                }
                while (engine.HasMore());
                result.Add(paragraph);
            }
            // Wrapped lines and original paragraphs are both joined with "\r" in one string.
            return string.Join("\r", result.ToArray());
        }

        private void ParseBorder(DictionaryObject obj, PDFDocument document)
        {
            // Only a BS given as an indirect reference is read, and only a numeric W changes the
            // width.
            DictionaryObject dict = document.GetPdfObject(obj.GetValueOfType<IndirectRef>("BS")) as DictionaryObject;
            if (dict != null && dict.ValueString["W"] is NumericObject)
            {
                m_borderWidth = (float)(dict.ValueString["W"] as NumericObject).Val;
            }
        }

        private void ExtractFontInfo(DictionaryObject obj)
        {
            // When RC exists, DS is not read, even if RC fails to load.
            if (obj.GetValueOfType<StringObject>("RC") != null)
            {
                try
                {
                    m_RC.XmlResolver = null;
                    m_RC.LoadXml(obj.GetValueOfType<StringObject>("RC").value);
                }
                catch (XmlException ex)
                {
                    // A load error with this message leaves every font default in place; any other
                    // XmlException is rethrown.
                    if (ex.Message.Contains("Data at the root level is invalid"))
                    {
                        return;
                    }
                    throw;
                }
                XmlNodeList body = m_RC.GetElementsByTagName("body");
                if (body != null && body.Count > 0 && body[0].Attributes != null && body[0].Attributes["style"] != null)
                {
                    // The body style is applied first, and the first span's style then overrides
                    // any properties it also sets.
                    Font.SetProperties(body[0].Attributes["style"].InnerText);
                }
                XmlNodeList spans = m_RC.GetElementsByTagName("span");
                if (spans != null && spans.Count > 0 && spans[0].Attributes != null && spans[0].Attributes["style"] != null)
                {
                    Font.SetProperties(spans[0].Attributes["style"].InnerText);
                    return;
                }
            }
            else if (obj.GetValueOfType<StringObject>("DS") != null)
            {
                m_DS = obj.GetValueOfType<StringObject>("DS").value;
                // DS is parsed with the same ';' and ':' rules as the RC style attributes.
                Font.SetProperties(m_DS);
            }
        }

        /// <summary>
        /// Holds CSS-like text properties, with defaults used when a style string lacks them.
        /// </summary>
        private class FreeTextFontStyle
        {
            public string Style = "normal";
            public float Size = 12;
            public string TextAling = "left";
            public string Color = "#FF0000";
            public string Weight = "normal";
            public string Family = "Helvetica";
            public string Stretch = "normal";
            public string TextDecoration  = string.Empty;

            public void  SetProperties(string style)
            {
                // Each property takes the first ';' segment whose text contains its name anywhere.
                // For example, "color" also matches any longer name containing it.
                string[] attributes = style.Split(';');
                string value = string.Empty;
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("font-size")), ref value);
                if (!string.IsNullOrEmpty(value))
                {
                    // " 12pt" becomes " 12", and NumberStyles.Float accepts the leading space,
                    // giving 12.
                    value = value.Replace("pt", string.Empty);
                    // On a failed parse the previous Size is kept.
                    float parsedSize;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedSize))
                    {
                        Size = parsedSize;
                    }
                }
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("text-align")), ref TextAling);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("color")), ref Color);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("font-weight")), ref Weight);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("font-style")), ref Style);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("font-family")), ref Family);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("font-stretch")), ref Stretch);
                this.SetValue(attributes.FirstOrDefault(i => i.Contains("text-decoration")), ref TextDecoration);
            }

            //Example: this.SetValue('font-size: 1pt', param);
            private void SetValue(string  fontInfo, ref string parameter)
            {
                if (!string.IsNullOrEmpty(fontInfo))
                {
                    // Keeps the text between the first and second colon, with its spaces, so
                    // "font-weight: bold" stores " bold". A matched segment without a colon makes
                    // index 1 throw.
                    parameter = fontInfo.Split(':')[1];
                }
            }
        }
    }
}
