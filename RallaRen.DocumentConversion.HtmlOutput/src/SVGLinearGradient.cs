/*
 * Turns a converter's "StartPoint" and "EndPoint" attributes into an SVG linearGradient
 * definition. The constructor stores the two points. Write then emits a defs element holding the
 * gradient, its position attributes and every stop from the inherited GradientStops list, sorted
 * by offset. Callers supply a gradient number so that a url(#gradientN) fill reference can find
 * the element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class SVGLinearGradient : SVGGradient
  {
    private readonly double m_x1;
    private readonly double m_x2;
    private readonly double m_y1;
    private readonly double m_y2;

    /// <summary>
    /// Points are "x,y". Values that fail to parse become 0, and the parse uses the invariant
    /// culture.
    /// </summary>
    public SVGLinearGradient(Dictionary<string, string> attributes)
    {      
      if (attributes.ContainsKey("StartPoint"))
      {
        // A point without a comma throws IndexOutOfRange when its second part is read. Parts after
        // the second are ignored.
        var startPoints = attributes["StartPoint"].Split(',');
        double.TryParse(startPoints[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m_x1);
        double.TryParse(startPoints[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m_y1);
      }
      if (attributes.ContainsKey("EndPoint"))
      {
        var endPoints = attributes["EndPoint"].Split(',');
        double.TryParse(endPoints[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m_x2);
        double.TryParse(endPoints[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m_y2);
      }
    }

    private void AddPositionAttribute(HtmlTag gradientTag)
    {
      // The four coordinates are written as stored, in invariant culture. For example, a start of
      // "0,1" gives x1="0" and y1="1".
      gradientTag.AddAttribute("x1", m_x1.ToString(System.Globalization.CultureInfo.InvariantCulture));
      gradientTag.AddAttribute("y1", m_y1.ToString(System.Globalization.CultureInfo.InvariantCulture));
      gradientTag.AddAttribute("x2", m_x2.ToString(System.Globalization.CultureInfo.InvariantCulture));
      gradientTag.AddAttribute("y2", m_y2.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public override void Write(XmlWriter xmlWriter, string gradientNumber)
    {
      HtmlTag defsTag = new HtmlTag("defs");
      defsTag.StartTag(xmlWriter);
      HtmlTag linearGradientTag = new HtmlTag("linearGradient");
      // The id must match the url(#gradient...) fill that SVGPath builds from the same number.
      linearGradientTag.AddAttribute("id", "gradient" + gradientNumber);
      AddPositionAttribute(linearGradientTag);
      linearGradientTag.StartTag(xmlWriter);
      // SVG expects stops in ascending offset order; this sorts the shared list in place.
      GradientStops.Sort();
      foreach (SVGGradientStop gradientStyle in GradientStops)
      {
        // Each stop writes its own stop element inside the still-open linearGradient.
        gradientStyle.Write(xmlWriter);
      }
      linearGradientTag.EndTag(xmlWriter);
      defsTag.EndTag(xmlWriter);
    }
  }
}
