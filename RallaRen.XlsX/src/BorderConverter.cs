/*
 * Writes one border edge of a spreadsheet style as attributes on the element the caller has open.
 * The edge's runtime type gives the attribute prefix and its border style gives a numeric width. A
 * colour attribute follows the width when the colour converter yields a non-empty hex string.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Xml;
using BorderPropertiesType = DocumentFormat.OpenXml.Spreadsheet.BorderPropertiesType;

namespace RallaRen
{
    internal class BorderConverter
    {
        /// <summary>
        /// WriteAttributeString is used, so the caller must have started an element and written no
        /// content into it yet. A missing element, a missing style or style None writes nothing at
        /// all.
        /// </summary>
        public static void Convert(XlsXResources resources, BorderPropertiesType borderElement, XmlWriter xmlWriter)
        {
            if (borderElement == null) { return; }
            if (borderElement.Style == null) { return; }
            BorderStyleValues style = borderElement.Style;

            if (style == BorderStyleValues.None) { return; }

            // Example: a BottomBorder with style Medium writes border-bottom-width="2".
            xmlWriter.WriteAttributeString(GetBorderStyleAttribute(borderElement) + "-width", GetBorderTypeAttributeValue(style));

            // The colour is resolved through ColorTypeConverter, which handles indexed, RGB, theme
            // and tint colours.
            ColorTypeConverter color = new ColorTypeConverter(borderElement.Color, resources);
            if (color.RGBColor.Equals(string.Empty)) { return; }
            xmlWriter.WriteAttributeString(GetBorderStyleAttribute(borderElement) + "-color", color.RGBColor);
        }

        /// <summary>
        /// Maps the edge's concrete element class to a property prefix; the check compares exact
        /// types rather than using an is-test.
        /// </summary>
        private static string GetBorderStyleAttribute(BorderPropertiesType borderElement)
        {
            if (borderElement.GetType().Equals(typeof(LeftBorder))) { return "border-left"; }
            if (borderElement.GetType().Equals(typeof(TopBorder))) { return "border-top"; }
            if (borderElement.GetType().Equals(typeof(RightBorder))) { return "border-right"; }
            if (borderElement.GetType().Equals(typeof(BottomBorder))) { return "border-bottom"; }

            if (borderElement.GetType().Equals(typeof(DiagonalBorder))) { return "border-diagonal"; }
            if (borderElement.GetType().Equals(typeof(HorizontalBorder))) { return "border-horizontal"; }
            if (borderElement.GetType().Equals(typeof(VerticalBorder))) { return "border-vertical"; }

            return string.Empty;
        }

        /// <summary>
        /// Width buckets: thin, dashed, dotted and the plain dash-dot styles give 1, the medium
        /// styles 2, thick 3, and none, double, hair, slant dash-dot and any other value 0.
        /// </summary>
        private static string GetBorderTypeAttributeValue(BorderStyleValues style)
        {
            switch (style)
            {
                case BorderStyleValues.None: { return (0).ToString(); }
                case BorderStyleValues.Thin: { return (1).ToString(); }
                case BorderStyleValues.Double: { return (0).ToString(); }
                case BorderStyleValues.Medium: { return (2).ToString(); }
                case BorderStyleValues.Thick: { return (3).ToString(); }
                case BorderStyleValues.DashDot: { return (1).ToString(); }
                case BorderStyleValues.DashDotDot: { return (1).ToString(); }
                case BorderStyleValues.Dashed: { return (1).ToString(); }
                case BorderStyleValues.Dotted: { return (1).ToString(); }
                case BorderStyleValues.Hair: { return (0).ToString(); }
                case BorderStyleValues.MediumDashDot: { return (2).ToString(); }
                case BorderStyleValues.MediumDashDotDot: { return (2).ToString(); }
                case BorderStyleValues.MediumDashed: { return (2).ToString(); }
                case BorderStyleValues.SlantDashDot: { return (0).ToString(); }
                default: return (0).ToString();
            }
        }
    }
}
