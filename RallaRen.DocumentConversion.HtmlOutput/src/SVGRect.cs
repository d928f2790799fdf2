/*
 * Writes a rectangle element as its own svg element, sized to the bounding box plus the stroke
 * width and rounded up to whole units. The rect is offset by half the stroke width on each axis,
 * so a stroke straddling the outline stays inside the svg box. When a gradient fill exists, a
 * fresh gradient number is taken from the rendering context. The gradient's defs block is written
 * first, and the rect's fill then references it by that id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class SVGRect : SVGElement
    {
        public SVGRect(Dictionary<string, string> attributes, Drawing parent)
            : base(attributes, parent)
        {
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
            // Example: a width of 10.2 with a stroke width of 2 gives an svg width of ceil(12.2) =
            // 13.
            svg.AddAttribute("width", Math.Ceiling(m_boundingBox.Width + StrokeWidth).ToString(CultureInfo.InvariantCulture));
            svg.AddAttribute("height", Math.Ceiling(m_boundingBox.Height + StrokeWidth).ToString(CultureInfo.InvariantCulture));
            svg.StartTag(xmlWriter);

            HtmlTag rect = new HtmlTag("rect");
            rect.AddAttribute("width", Math.Ceiling(m_boundingBox.Width).ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("height", Math.Ceiling(m_boundingBox.Height).ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("x", (StrokeWidth / 2).ToString(CultureInfo.InvariantCulture));
            rect.AddAttribute("y", (StrokeWidth / 2).ToString(CultureInfo.InvariantCulture));
            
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
