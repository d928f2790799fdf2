/*
 * Writes a spreadsheet font as attributes on the element the caller has open, one helper per
 * property. Each helper returns without output when its part of the font is missing. Convert calls
 * them in a fixed order: name, size, colour, bold, underline, italic, strike.
 */
using System;

using DocumentFormat.OpenXml.Spreadsheet;
using System.Xml;

namespace RallaRen
{
    internal class FontConverter
    {
        public static void Convert(XlsXResources resources, Font font, XmlWriter xmlWriter)
        {
            if (font == null)
            {
                return;
            }

            ConvertFontName(font, xmlWriter);
            ConvertFontSize(font, xmlWriter);
            ConvertFontColor(resources, font, xmlWriter);
            ConvertFontBold(font, xmlWriter);
            ConvertFontUnderline(font, xmlWriter);
            ConvertFontItalic(font, xmlWriter);
            ConvertFontStrike(font, xmlWriter);
        }

        public static void ConvertFontName(Font font, XmlWriter xmlWriter)
        {
            if ((font == null) ||
                (font.FontName == null) ||
                (font.FontName.Val == null) ||
                (!font.FontName.Val.HasValue))
            {
                return;
            }

            // The font name is written exactly as stored, with no quoting or fallback.
            xmlWriter.WriteAttributeString("font", font.FontName.Val.Value);
        }

        public static void ConvertFontSize(Font font, XmlWriter xmlWriter)
        {
            if ((font == null) ||
                (font.FontSize == null) ||
                (font.FontSize.Val == null) ||
                (!font.FontSize.Val.HasValue))
            {
                return;
            }

            // Point size is scaled by FlowPropertyTranslator.POINTS_TO_PX. It is written in the
            // current culture's number format, since ToString gets no culture.
            xmlWriter.WriteAttributeString("font-size", (font.FontSize.Val.Value * FlowPropertyTranslator.POINTS_TO_PX).ToString());
        }

        public static void ConvertFontColor(XlsXResources resources, Font font, XmlWriter xmlWriter)
        {
            if (font == null)
            {
                return;
            }

            // A font without a Color element still gets a colour. The converter then keeps all
            // channels at zero and yields "000000".
            ColorTypeConverter colorTypeConverter = new ColorTypeConverter(font.Color, resources);
			if (string.IsNullOrEmpty(colorTypeConverter.RGBColor)) { return; }
            xmlWriter.WriteAttributeString("color", colorTypeConverter.RGBColor);
        }

        public static void ConvertFontBold(Font font, XmlWriter xmlWriter)
        {
            // Only the presence of the Bold element is checked; its Val is not read.
            if ((font == null) ||
                (font.Bold == null))
            {
                return;
            }

            xmlWriter.WriteAttributeString("font-weight", "bold");
        }

        public static void ConvertFontUnderline(Font font, XmlWriter xmlWriter)
        {
            if ((font == null) ||
                (font.Underline == null))
            {
                return;
            }

            // Any underline element defaults to Single, and only an explicit Double value changes
            // it, so other underline values also come out as Single. The enum name is written as
            // the attribute value.
            UnderlineType underlineType = UnderlineType.Single;
            if (HasUnderlineValue(font))
            {
                if (font.Underline.Val == UnderlineValues.Double)
                {
                    underlineType = UnderlineType.Double;
                }
            }

            xmlWriter.WriteAttributeString("underline", underlineType.ToString());
        }

        private static bool HasUnderlineValue(Font font)
        {
            return (font.Underline.Val != null) && (font.Underline.Val.HasValue);
        }
        /// <summary>
        /// As with bold, only the Italic element's presence is tested.
        /// </summary>
        public static void ConvertFontItalic(Font font, XmlWriter xmlWriter)
        {
            if ((font == null) ||
                (font.Italic == null))
            {
                return;
            }

            xmlWriter.WriteAttributeString("font-style", "italic");
        }

        /// <summary>
        /// A Strike element writes "1" whatever its Val.
        /// </summary>
        public static void ConvertFontStrike(Font font, XmlWriter xmlWriter)
        {
            if ((font == null) ||
                (font.Strike == null))
            {
                return;
            }

            xmlWriter.WriteAttributeString("strike", (1).ToString());
        }
    }
}
