/*
 * One colour stop of a gradient, built from an offset and an r, g, b, a colour and written as an
 * SVG stop element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  public class SVGGradientStop : IComparable
  {
    private readonly string m_color;
    private readonly double m_offset;
    private readonly double m_opacity;

    public SVGGradientStop(Dictionary<string, string> attributes, Dictionary<string, string> color)
    {
      if (attributes.ContainsKey("offset"))
      {
        m_offset = HtmlUtils.ParseDouble(attributes["offset"]);
      }
      m_color = $"rgb({color["r"]},{color["g"]},{color["b"]})";
      // Alpha runs from 0 to 255 and is scaled to 0–1, so a = 255 gives 1 and a = 51 gives 0.2.
      // Each colour key must exist, or the lookup throws.
      m_opacity = HtmlUtils.ParseDouble(color["a"]) / 255;
    }
    public int CompareTo(object obj)
    {
      // Orders stops by rising offset.
      if (m_offset < ((SVGGradientStop)obj).m_offset)
      {
        return -1;
      }
      return 1;
    }

    public void Write(XmlWriter xmlWriter)
    {
      HtmlTag stopTag = new HtmlTag("stop");
      stopTag.AddAttribute("offset", m_offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
      stopTag.AddAttribute("stop-color", m_color);
      stopTag.AddAttribute("stop-opacity", m_opacity.ToString(System.Globalization.CultureInfo.InvariantCulture));
      stopTag.StartTag(xmlWriter);
      stopTag.EndTag(xmlWriter);
    }
  }
}
