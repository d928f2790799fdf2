/*
 * Turns one arc element's attributes into an SVG elliptical-arc path command whose radii are half
 * the arc's bounding box. The constructor fixes the end point and both flags, and Write,
 * UpdateBoundingBox and GetEndPoint then only read them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Globalization;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class ArcTo : SVGInstruction
  {
    private readonly Rect m_boundingBox;

    private readonly double m_endPointX;
    private readonly double m_endPointY;
    private readonly double m_height;
    private readonly double m_width;
    private readonly int m_isClockWise;
    private readonly int m_IsLargeArc;

    public ArcTo(Dictionary<string, string> attributes)
    {
      //<arc end-point="4.1459694,2.4895037" angle-start="180" angle-length="-180" arc-dir="counterclockwise" bb="4.1459688,1.1092253 4.896969,3.8645286" rot="0"></arc>
      if (attributes.ContainsKey("end-point"))
      {
        // Expects "x,y"; a value without a comma makes the second index throw.
        m_endPointX = HtmlUtils.ParseDouble(attributes["end-point"].Split(',')[0]);
        m_endPointY = HtmlUtils.ParseDouble(attributes["end-point"].Split(',')[1]);
      }
      if (attributes.ContainsKey("bb"))
      {
        m_boundingBox = SVGElement.ParseBoundingBox(attributes["bb"]);
        // Radii are half the box size, so a box 4 wide and 2 high gives radii 2 and 1.
        m_width = m_boundingBox.Width / 2.0;
        m_height = m_boundingBox.Height / 2.0;
      }
      if (attributes.ContainsKey("arc-dir"))
      {
        // The sweep flag is 1 only for "clockwise" in any letter case, else 0. This runs before
        // the angle check so that a full turn can override it.
        m_isClockWise = attributes["arc-dir"].ToLower(CultureInfo.InvariantCulture) == "clockwise" ? 1 : 0;
      }
      if (attributes.ContainsKey("angle-length"))
      {
        var val = HtmlUtils.ParseDouble(attributes["angle-length"]);
        // An SVG arc whose end point equals its start draws nothing, so a ±360 turn gets the
        // large-arc flag, a sweep of 0 and its end y reduced by 0.1, leaving a near-full ellipse.
        if (Math.Abs(val) == 360)
        {
          m_IsLargeArc = 1;
          m_isClockWise = 0;
          m_endPointY -= 0.1;
        }
        else
        {
          // More than 180 degrees in either direction needs the large arc; -180 gives 0.
          m_IsLargeArc = Math.Abs(val) > 180 ? 1 : 0;
        }
      }
    }

    public override void UpdateBoundingBox(ref Rect rect)
    {
      if (!rect.Contains(m_boundingBox))
      {
        rect.Union(m_boundingBox);
      }
    }

    public override void Write(StringBuilder instruction)
    {
      instruction.AppendFormat(CultureInfo.InvariantCulture, "A{0},{1} 0 {2},{3} {4},{5} ", m_width, m_height, m_IsLargeArc, m_isClockWise, m_endPointX, m_endPointY);
    }

    public override Point GetEndPoint()
    {
      return new Point(m_endPointX, m_endPointY);
    }
  }
}
