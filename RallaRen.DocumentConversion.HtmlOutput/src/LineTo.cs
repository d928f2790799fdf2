/*
 * Represents a straight-line segment: the constructor reads the target point and optional line-cap
 * styles, Write emits an SVG "L" command, and the target widens the bounding box and becomes the
 * pen's end point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  public class LineTo : SVGInstruction
  {
    /// <summary>
    /// Cap styles are not part of the path data; they stay null when absent and are only exposed
    /// through the properties below.
    /// </summary>
    private readonly string m_endLineCapStyle;
    private readonly string m_startLineCapStyle;
    private readonly double m_x2;
    private readonly double m_y2;

    public LineTo(Dictionary<string, string> attributes)
    {
      if (attributes.ContainsKey("x2"))
      {
        // A missing x2 or y2 leaves that coordinate at 0.
        m_x2 = HtmlUtils.ParseDouble(attributes["x2"]);
      }
      if (attributes.ContainsKey("y2"))
      {
        m_y2 = HtmlUtils.ParseDouble(attributes["y2"]);
      }
      if(attributes.ContainsKey("start-line-cap-style"))
      {
        m_startLineCapStyle = attributes["start-line-cap-style"];
      }
      if (attributes.ContainsKey("end-line-cap-style"))
      {
        m_endLineCapStyle = attributes["end-line-cap-style"];
      }
    }

    public string EndLineCapStyle => m_endLineCapStyle;

    public string StartLineCapStyle => m_startLineCapStyle;

    public override void UpdateBoundingBox(ref Rect rect)
    {
      if (!rect.Contains(m_x2, m_y2))
      {
        rect.Union(new Point(m_x2, m_y2));        
      }
    }

    public override void Write(StringBuilder instruction)
    {
      // Numbers are formatted with the invariant culture, as SVG path data requires.
      instruction.AppendFormat(CultureInfo.InvariantCulture, "L{0} {1} ",        m_x2, m_y2);
    }

    public override Point GetEndPoint()
    {
      return new Point(m_x2, m_y2);
    }
  }
}
