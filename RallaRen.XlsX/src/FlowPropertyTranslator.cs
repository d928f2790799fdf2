/*
 * Maps DrawingML text formatting onto attributes of an element already opened on an XmlWriter.
 * Paragraph properties become alignment, margin, indent and line-spacing attributes, and run
 * properties become font size, style, weight, decoration, color and font attributes. Each
 * attribute is written only when its source value is present, so callers invoke these methods
 * after WriteStartElement and before any child content.
 */
using System.Xml;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    /// <summary>
    /// Open XML -> Flow XML
    /// </summary>
    public class FlowPropertyTranslator
    {
        /// <summary>
        /// DrawingML lengths are in English Metric Units; 914400 per inch over 96 pixels per inch
        /// gives 9525, so a 457200 EMU margin is written as 48.
        /// </summary>
        public static readonly float EMU_TO_PX = 9525;
        public static readonly float DefaultDPI = 96f;
        /// <summary>
        /// Points to pixels at 96 DPI (96 / 72), so a 12 point font becomes 16 pixels.
        /// </summary>
        public static readonly float POINTS_TO_PX = 4f / 3f;

        /// <summary>
        /// A null element writes nothing; absent alignment, margins or indent are omitted rather
        /// than defaulted.
        /// </summary>
        public static void TranslateProperty(A.ParagraphProperties paraProperties, XmlWriter xmlWriter)
        {
            if (paraProperties == null)
            {
                return;
            }

            string textAlign = GetTextAlign(paraProperties.Alignment);
            if (textAlign != string.Empty)
            {
                xmlWriter.WriteAttributeString("text-align", textAlign);
            }
            if (paraProperties.LeftMargin != null)
            {
                xmlWriter.WriteAttributeString("margin-left", (paraProperties.LeftMargin.Value / EMU_TO_PX).ToString());
            }
            if (paraProperties.RightMargin != null)
            {
                xmlWriter.WriteAttributeString("margin-right", (paraProperties.RightMargin.Value / EMU_TO_PX).ToString());
            }
            if (paraProperties.Indent != null)
            {
                xmlWriter.WriteAttributeString("first-line-indent", (paraProperties.Indent.Value / EMU_TO_PX).ToString());
            }
            A.LineSpacing lineSpacing = paraProperties.GetFirstChild<A.LineSpacing>();

            if (lineSpacing != null)
            {
                // SpacingPoints holds hundredths of a point; integer division keeps the value in
                // points and drops the fraction, so 1250 is written as 12. Only point spacing is
                // handled here.
                if (lineSpacing.SpacingPoints != null)
                {
                    xmlWriter.WriteAttributeString("spacing-line", (lineSpacing.SpacingPoints.Val.Value / 100).ToString());
                }
            }
        }

        /// <summary>
        /// Unlike the paragraph overload this one has no null guard, so callers must pass an
        /// element. Font size is in hundredths of a point: 1100 is 11 points, written as about
        /// 14.67 pixels.
        /// </summary>
        public static void TranslateProperty(A.RunProperties runPropesties, XmlWriter xmlWriter, ISchemeColorHandler schemeColorHandler)
        {
            if (runPropesties.FontSize != null)
            {
                xmlWriter.WriteAttributeString("font-size", ((((double)runPropesties.FontSize.Value) / 100) * POINTS_TO_PX).ToString());
            }
            if (runPropesties.Italic != null)
            {
                xmlWriter.WriteAttributeString("font-style", runPropesties.Italic.Value ? "italic" : "normal");
            }
            if (runPropesties.Bold != null)
            {
                xmlWriter.WriteAttributeString("font-weight", runPropesties.Bold.Value ? "bold" : "normal");
            }
            if (runPropesties.Underline != null)
            {
                xmlWriter.WriteAttributeString("underline", runPropesties.Underline.Value.ToString());
            }
            if (runPropesties.Strike != null)
            {
                xmlWriter.WriteAttributeString("strike", runPropesties.Strike.Value.ToString());
            }
            A.SolidFill solidFill = runPropesties.GetFirstChild<A.SolidFill>();
            A.LatinFont latinFont = runPropesties.GetFirstChild<A.LatinFont>();
            A.ComplexScriptFont complexScriptFont = runPropesties.GetFirstChild<A.ComplexScriptFont>();
            A.EastAsianFont eastAsianFont = runPropesties.GetFirstChild<A.EastAsianFont>();
            DrawingUtil.TranslateProperty(solidFill, xmlWriter, schemeColorHandler, "color");
            // Only one font attribute is written: the Latin typeface wins, then the complex-script
            // one, then the East Asian one.
            TranslateProperty(latinFont, xmlWriter);
            if (latinFont == null)
            {
                TranslateProperty(complexScriptFont, xmlWriter);
            }
            if (latinFont == null && complexScriptFont == null)
            {
                TranslateProperty(eastAsianFont, xmlWriter);
            }
        }

        private static void TranslateProperty(A.TextFontType textFontType, XmlWriter xmlWriter)
        {
            if (textFontType == null)
            {
                return;
            }
            xmlWriter.WriteAttributeString("font", textFontType.Typeface.Value);
        }


        /// <summary>
        /// An empty result tells the caller to skip the attribute. Justified, distributed and other
        /// alignments are reported as unsupported through ErrorHandler and also yield an empty
        /// string, so conversion goes on without alignment.
        /// </summary>
        public static string GetTextAlign(EnumValue<A.TextAlignmentTypeValues> textAlign)
        {
            if (textAlign == null)
            {
                return string.Empty;
            }
            switch (textAlign.Value)
            {
                case A.TextAlignmentTypeValues.Left:
                    return "left";
                case A.TextAlignmentTypeValues.Center:
                    return "center";
                case A.TextAlignmentTypeValues.Right:
                    return "right";
            }
            ErrorHandler.ReportError(new System.NotSupportedException("Unsupported text alignment option " + textAlign.ToString()));
            return string.Empty;
        }
    }
}
