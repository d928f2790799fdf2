/*
 * Writes a cell fill as a "fill" attribute holding the foreground colour of a pattern fill, as a
 * hex string from ColorTypeConverter.
 */
using System;

using DocumentFormat.OpenXml.Spreadsheet;
using System.Xml;

namespace RallaRen
{
    internal class FillConverter
    {

        public static void Convert(XlsXResources resources, Fill fill, XmlWriter xmlWriter)
        {
            string rgb = GetRgbFromFill(resources, fill);

            // No attribute is written for an empty result or for white, compared without regard to
            // case.
            if (String.IsNullOrEmpty(rgb) || String.Equals(rgb, "FFFFFF", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            xmlWriter.WriteAttributeString("fill", rgb);
        }

		public static string GetRgbFromFill(XlsXResources resources, Fill fill)
		{
			if (fill == null) { return string.Empty; }
			if (fill.PatternFill == null) { return string.Empty; }
			// A pattern fill with no pattern type set is treated as no fill, as is one without a
			// foreground colour.
			if (fill.PatternFill.PatternType == null || fill.PatternFill.PatternType == PatternValues.None) { return string.Empty; }
			if (fill.PatternFill.ForegroundColor == null) { return string.Empty; }

			// Only the foreground colour is read; the pattern's background colour plays no part.
			ColorTypeConverter colorConverter = new ColorTypeConverter(fill.PatternFill.ForegroundColor, resources);
			return colorConverter.RGBColor;
		}
	}
}
