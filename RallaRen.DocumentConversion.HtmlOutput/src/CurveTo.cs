/*
 * Holds one cubic Bézier segment read from attributes and emits it as an SVG "C" command; any
 * missing coordinate stays 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class CurveTo : SVGInstruction
  {
    private readonly double m_cp1X;
    private readonly double m_cp1Y;
    private readonly double m_cp2X;
    private readonly double m_cp2Y;
    private readonly double m_x2;
    private readonly double m_y2;

    public CurveTo(Dictionary<string, string> attributes)
    {
      if (attributes.ContainsKey("cp1-x"))
      {
        m_cp1X = HtmlUtils.ParseDouble(attributes["cp1-x"]);
      }
      if (attributes.ContainsKey("cp1-y"))
      {
        m_cp1Y = HtmlUtils.ParseDouble(attributes["cp1-y"]);
      }
      if (attributes.ContainsKey("cp2-x"))
      {
        m_cp2X = HtmlUtils.ParseDouble(attributes["cp2-x"]);
      }
      if (attributes.ContainsKey("cp2-y"))
      {
        m_cp2Y = HtmlUtils.ParseDouble(attributes["cp2-y"]);
      }
      if (attributes.ContainsKey("x2"))
      {
        m_x2 = HtmlUtils.ParseDouble(attributes["x2"]);
      }
      if (attributes.ContainsKey("y2"))
      {
        m_y2 = HtmlUtils.ParseDouble(attributes["y2"]);
      }
    }

    public override void Write(StringBuilder instruction)
    {
      // Writes the first control point, the second control point and then the end with
      // invariant-culture numbers, e.g. "C1,2 3,4 5,6 "; the trailing space separates it from the
      // next command.
      instruction.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "C{0},{1} {2},{3} {4},{5} ", m_cp1X, m_cp1Y, m_cp2X, m_cp2Y, m_x2, m_y2);
    }

    /// <summary>
    /// The curve stays within the hull of its start, control and end points. Adding both control
    /// points and the end here can make the box larger than the drawn curve, but never cuts it off
    /// as long as the start is already inside.
    /// </summary>
    public override void UpdateBoundingBox(ref Rect rect)
    {
      if (!rect.Contains(m_cp1X, m_cp1Y))
      {
        rect.Union(new Point(m_cp1X, m_cp1Y));
      }
      if (!rect.Contains(m_cp2X, m_cp2Y))
      {
        rect.Union(new Point(m_cp2X, m_cp2Y));
      }
      if (!rect.Contains(m_x2, m_y2))
      {
        rect.Union(new Point(m_x2, m_y2));
      }
    }

    public override Point GetEndPoint()
    {
      return new Point(m_x2, m_y2);
    }
  }
}
