/*
 * Starts a new sub-path at the point given by the "x" and "y" attributes and emits it as an SVG
 * "M" command; a missing coordinate stays 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  public class MoveTo : SVGInstruction
  {
    private readonly double m_x;
    private readonly double m_y;

    public MoveTo(Dictionary<string, string> attributes)
    {
      if (attributes.ContainsKey("x"))
      {
        m_x = HtmlUtils.ParseDouble(attributes["x"]);
      }
      if (attributes.ContainsKey("y"))
      {
        m_y = HtmlUtils.ParseDouble(attributes["y"]);
      }
    }

    public override void UpdateBoundingBox(ref Rect rect)
    {
      // A move draws nothing, yet its point still widens the box.
      if (!rect.Contains(m_x, m_y))
      {
        rect.Union(new Point(m_x, m_y));
      }
    }

    public override void Write(StringBuilder instruction)
    {
      // Numbers are formatted with the invariant culture, as SVG path data requires.
      instruction.AppendFormat(CultureInfo.InvariantCulture, "M{0} {1} ", m_x, m_y);
    }

    public override Point GetEndPoint()
    {
      // The move target becomes the current point that the next segment starts from.
      return new Point(m_x, m_y);
    }
  }
}
