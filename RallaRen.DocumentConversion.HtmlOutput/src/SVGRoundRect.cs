/*
 * Writes a rounded rectangle as its own svg element, with rx and ry both set from the radius
 * attribute. Sizes are written as they are, without rounding up. The svg is larger than the
 * bounding box by the stroke width, and the rect sits half a stroke width in from the top-left, so
 * the whole stroke is visible. A gradient fill, when set, gets a new number from the rendering
 * context, and its defs block is written before the rect that references it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class SVGRoundRect : SVGElement
    {
        /// <summary>
        /// Raw text of the radius attribute, used unchanged for both rx and ry; it stays null when
        /// the attribute is absent.
        /// </summary>
        private readonly string m_radius;
        public SVGRoundRect(Dictionary<string, string> attributes, Drawing parent)
            : base(attributes, parent)
        {
            if (CheckAttributeKey("radius"))
            {
                m_radius = attributes["radius"];
            }
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var svg = new HtmlTag("svg");
            svg.AddAttribute("class", "svgPG");
            string svgStyle = GetGenericSvgStyle();
            if (!string.IsNullOrEmpty(svgStyle))
            {
                svg.AddAttribute("style", svgStyle);
            }
            svg.AddAttribute("width", (m_boundingBox.Width + StrokeWidth).ToString(CultureInfo.InvariantCulture));
            svg.AddAttribute("height", (m_boundingBox.Height + StrokeWidth).ToString(CultureInfo.InvariantCulture));
            svg.StartTag(xmlWriter);

            HtmlTag rect = new HtmlTag("rect");
            rect.AddAttribute("width", m_boundingBox.Width.ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("height", m_boundingBox.Height.ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("x", (StrokeWidth / 2).ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("y", (StrokeWidth / 2).ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("rx", m_radius);
            rect.AddAttribute("ry", m_radius);
            if (GradientFill != null)
            {
                string gradientIndex = hctx.GetNewGradientValue();
                rect.AddAttribute("fill", string.Format(CultureInfo.InvariantCulture, "url(#gradient{0})", gradientIndex));
                GradientFill.Write(xmlWriter, gradientIndex);
            }
            rect.StartTag(xmlWriter);

            rect.EndTag(xmlWriter);
            svg.EndTag(xmlWriter);
        }
    }
}
