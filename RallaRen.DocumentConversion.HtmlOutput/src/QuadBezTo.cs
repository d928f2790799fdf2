/*
 * Holds one quadratic Bézier segment, with control point (x1, y1) and end point (x2, y2), read
 * from attributes with missing values left at 0, and writes it as an SVG "Q" command.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class QuadBezTo : SVGInstruction
  {
    private readonly double m_x1;
    private readonly double m_x2;
    private readonly double m_y1;
    private readonly double m_y2;

    public QuadBezTo(Dictionary<string, string> attributes)
    {
      if (attributes.ContainsKey("x1"))
      {
        m_x1 = HtmlUtils.ParseDouble(attributes["x1"]);
      }
      if (attributes.ContainsKey("y1"))
      {
        m_y1 = HtmlUtils.ParseDouble(attributes["y1"]);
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

    public override void UpdateBoundingBox(ref Rect rect)
    {

    }

    public override void Write(StringBuilder instruction)
    {
      // The control point comes first, then the end point, as the SVG Q syntax expects.
      instruction.AppendFormat("Q{0} {1} {2} {3}", m_x1, m_y1, m_x2, m_y2);
    }

    public override Point GetEndPoint()
    {
      // The pen stops at the end point, not at the control point.
      return new Point(m_x2, m_y2);
    }
  }
}
