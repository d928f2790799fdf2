/*
 * Writes an ellipse as its own svg element sized to the bounding box plus the stroke width, with
 * an optional gradient defined inside it and used as the fill.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class SVGEllipse : SVGElement
  {
    public SVGEllipse(Dictionary<string, string> attributes, Drawing parent)
      : base(attributes, parent)
    {
    }

    public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
    {
      HtmlTag svgTag = new HtmlTag("svg");
      svgTag.AddAttribute("class", "svgPG");
      string style = GetGenericSvgStyle();
      if (!string.IsNullOrEmpty(style))
      {
        svgTag.AddAttribute("style", style);
      }
      // Padding by one full stroke width keeps the stroke, half of which lies outside the outline,
      // from being clipped. For example, a 10×6 box with stroke 2 gives a 12×8 canvas, center 6,4
      // and radii 5,3.
      svgTag.AddAttribute("width", Math.Ceiling(m_boundingBox.Width + StrokeWidth).ToString(System.Globalization.CultureInfo.InvariantCulture));
      svgTag.AddAttribute("height", Math.Ceiling(m_boundingBox.Height + StrokeWidth).ToString(System.Globalization.CultureInfo.InvariantCulture));
      svgTag.StartTag(xmlWriter);

      HtmlTag ellipseTag = new HtmlTag("ellipse");
      ellipseTag.AddAttribute("cx", (m_boundingBox.Width / 2 + StrokeWidth / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
      ellipseTag.AddAttribute("cy", (m_boundingBox.Height / 2 + StrokeWidth / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
      ellipseTag.AddAttribute("rx", (m_boundingBox.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
      ellipseTag.AddAttribute("ry", (m_boundingBox.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
      if (GradientFill != null)
      {
        // A new number from the rendering context names the gradient, and the same number builds
        // the fill url, so the two always match.
        string gradientNumber = hctx.GetNewGradientValue();
        ellipseTag.AddAttribute("fill", $"url(#gradient{gradientNumber})");
        GradientFill.Write(xmlWriter, gradientNumber);
      }
      ellipseTag.StartTag(xmlWriter);
      ellipseTag.EndTag(xmlWriter);
      svgTag.EndTag(xmlWriter);
    }
  }
}
