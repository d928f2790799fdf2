using System;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// Element lookups and value conversions shared by the WordprocessingML converters.
    /// </summary>
    internal static class DocXUtils
    {
        public static bool IsOfType(OpenXmlElement element, Type type)
        {
            return element != null && type.IsInstanceOfType(element);
        }

        /// <summary>
        /// The first child of the given type, or null.
        /// </summary>
        public static OpenXmlElement GetChildElement(OpenXmlElement parent, Type type)
        {
            if (parent == null)
                return null;
            foreach (OpenXmlElement child in parent.ChildElements)
            {
                if (type.IsInstanceOfType(child))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The first child with the given local name (pPr, tblPr, jc...), or null.
        /// </summary>
        public static OpenXmlElement GetChildElement(OpenXmlElement parent, string localName)
        {
            if (parent == null)
                return null;
            foreach (OpenXmlElement child in parent.ChildElements)
            {
                if (child.LocalName == localName)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The root of the element's tree (the part's root element for an element of a part).
        /// </summary>
        public static OpenXmlElement GetFirstAncestor(OpenXmlElement element)
        {
            OpenXmlElement node = element;
            while (node != null && node.Parent != null)
                node = node.Parent;
            return node;
        }

        /// <summary>
        /// The nearest ancestor of the given type, or null.
        /// </summary>
        public static OpenXmlElement GetFirstAncestor(OpenXmlElement element, Type type)
        {
            for (OpenXmlElement node = element == null ? null : element.Parent; node != null; node = node.Parent)
            {
                if (type.IsInstanceOfType(node))
                    return node;
            }
            return null;
        }

        /// <summary>
        /// An on/off property is on when present without a value.
        /// </summary>
        public static bool GetOnOffValue(OnOffType onOff)
        {
            if (onOff == null)
                return false;
            return onOff.Val == null || !onOff.Val.HasValue || onOff.Val.Value;
        }

        /// <summary>
        /// A paragraph whose mark is a tracked deletion.
        /// </summary>
        public static bool CheckIfDeleted(ParagraphPr paraPr)
        {
            return paraPr != null && paraPr.ParagraphMarkRunProperties != null
                && paraPr.ParagraphMarkRunProperties.GetFirstChild<Deleted>() != null;
        }

        /// <summary>
        /// Measures may be written with a unit ("12pt"); a value in points becomes twips.
        /// </summary>
        public static string ReplacePT(string value)
        {
            if (value != null && value.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                double points = double.Parse(value.Substring(0, value.Length - 2), CultureInfo.InvariantCulture);
                return Math.Round(points * 20).ToString(CultureInfo.InvariantCulture);
            }
            return value;
        }

        public static T ReplacePT<T>(T value) where T : OpenXmlSimpleType, new()
        {
            if (value == null || value.InnerText == null || !value.InnerText.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
                return value;
            T twips = new T();
            twips.InnerText = ReplacePT(value.InnerText);
            return twips;
        }

        public static string GetTextAlignFromJustification(EnumValue<JustificationValues> justification)
        {
            if (justification == null || !justification.HasValue)
                return "left";
            switch (justification.Value)
            {
                case JustificationValues.Center:
                    return "center";
                case JustificationValues.Right:
                case JustificationValues.End:
                    return "right";
                case JustificationValues.Both:
                case JustificationValues.Distribute:
                    return "justify";
                default:
                    return "left";
            }
        }

        /// <summary>
        /// A shading pattern (pct25, pct50...) mixes its colour into the fill by the pattern's share;
        /// "auto" is black for the colour and white for the fill. Returns #RRGGBB.
        /// </summary>
        public static string BlendColors(Shading shading)
        {
            System.Drawing.Color color = ParseHex(shading.Color == null ? null : shading.Color.Value, System.Drawing.Color.Black);
            System.Drawing.Color fill = ParseHex(shading.Fill == null ? null : shading.Fill.Value, System.Drawing.Color.White);
            double share = 0;
            string pattern = shading.Val != null && shading.Val.HasValue ? shading.Val.InnerText : "clear";
            if (pattern == "solid")
                share = 1;
            else if (pattern.StartsWith("pct"))
                double.TryParse(pattern.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out share);
            if (share > 1)
                share /= 100;
            return string.Format("#{0:X2}{1:X2}{2:X2}", Mix(color.R, fill.R, share), Mix(color.G, fill.G, share), Mix(color.B, fill.B, share));
        }

        private static int Mix(byte color, byte fill, double share)
        {
            return (int)Math.Round(color * share + fill * (1 - share));
        }

        private static System.Drawing.Color ParseHex(string value, System.Drawing.Color auto)
        {
            int rgb;
            if (value == null || value == "auto" || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                return auto;
            return System.Drawing.Color.FromArgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// Copies a border (an inside border of a table, say) into a border of another side.
        /// </summary>
        public static T ConvertBorder<T>(BorderType border) where T : BorderType, new()
        {
            T converted = new T();
            foreach (OpenXmlAttribute attribute in border.GetAttributes())
                converted.SetAttribute(attribute);
            return converted;
        }

        /// <summary>
        /// A table-of-contents entry links to a bookmark named _Toc...
        /// </summary>
        public static bool IsFromTableOfContents(OpenXmlElement hyperlink)
        {
            Hyperlink link = hyperlink as Hyperlink;
            return link != null && link.Anchor != null && link.Anchor.Value != null && link.Anchor.Value.StartsWith("_Toc");
        }

        /// <summary>
        /// A cell that continues the vertical merge of the cell above it.
        /// </summary>
        public static bool IsVerticalMerged(TableCell cell)
        {
            VerticalMerge merge = cell.TableCellProperties == null ? null : cell.TableCellProperties.VerticalMerge;
            return merge != null && (merge.Val == null || !merge.Val.HasValue || merge.Val.Value == MergedCellValues.Continue);
        }
    }
}
