/*
 * Holds one sub-path of an SVG path: an ordered list of drawing instructions, their combined
 * bounding box, and flags for closing, filling and stroking read from the attributes.
 * AddInstruction appends each instruction and grows the bounding box to cover it. One Write
 * overload emits a standalone path element, first writing arrow markers into a defs block when any
 * line instruction carries a start or end cap style. The other overload only appends path data to
 * a shared builder, so the caller can merge several sub-paths. Marker sizes and reference points
 * come from the parent path's stroke width and multiplier.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Windows;
using System.Globalization;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class SVGSubPath
    {
        private readonly bool m_isFilled;
        private readonly bool m_isStroked;
        private readonly SVGPath m_parent;

        private readonly List<SVGInstruction> m_instructions = new List<SVGInstruction>();
        private Rect m_boundingBox;
        /// <summary>
        /// This is the explicit closed flag. When it is false, IsClosed still reports closed if the
        /// first and last instructions end at the same point.
        /// </summary>
        private bool m_isClosed;

        public SVGSubPath(Dictionary<string, string> attributes, SVGPath parent)
        {
            m_parent = parent;
            if (attributes.ContainsKey("is-closed"))
            {
                IsClosed = bool.Parse(attributes["is-closed"]);
            }
            if (attributes.ContainsKey("is-filled"))
            {
                m_isFilled = bool.Parse(attributes["is-filled"]);
            }
            else
            {
                // Filling and stroking default to on when their attributes are absent, while
                // is-closed defaults to off.
                m_isFilled = true;
            }
            if (attributes.ContainsKey("is-stroked"))
            {
                m_isStroked = bool.Parse(attributes["is-stroked"]);
            }
            else
            {
                m_isStroked = true;
            }
        }

        public bool IsClosed
        {
            get
            {
                if (m_isClosed)
                {
                    return m_isClosed;
                }
                else
                {
                    // This reads First and Last, so it throws when the sub-path has no
                    // instructions.
                    return m_instructions.First().GetEndPoint() == m_instructions.Last().GetEndPoint();
                }
            }
            set
            {
                m_isClosed = value;
            }
        }

        public LineTo LastLineTo
        { 
            get
            {
                // Returns null when no instruction is a LineTo.
                return (LineTo)m_instructions.FindLast(x => x is LineTo);
            }
        }

        public bool HasStartMarker
        {
            get { return m_instructions.Exists(x => x is LineTo && ((LineTo) x).StartLineCapStyle != null); }
        }

        public bool HasEndMarker
        {
            get { return m_instructions.Exists(x => x is LineTo && ((LineTo)x).EndLineCapStyle != null); }
        }

        private double MarkerDimension
        {
            // Grows in steps of 12 each time the truncated stroke width passes a multiple of 6.
            // Stroke width 2 gives 4 + 12*(0+1) = 16, and stroke width 7 gives 14 + 12*(1+1) = 38.
            get { return 2*m_parent.StrokeWidth + 12*((int)m_parent.StrokeWidth/6 + 1); }
        }

        /// <summary>
        /// With stroke width 2 and multiplier 1, MarkerRefX is 14 and MarkerRefY is 8.
        /// </summary>
        private double MarkerRefX
        {
            get { return m_parent.StrokeWidth + 12 * m_parent.Multiplier; }
        }
        private double MarkerRefY
        {
            get { return m_parent.StrokeWidth + 6*m_parent.Multiplier;  }
        }

        public Rect BoundingBox
        {
            get
            {
                return m_boundingBox;
            }
        }

        public bool IsFilled
        {
            get
            {
                return m_isFilled;
            }
        }

        public void AddInstruction(SVGInstruction instruction)
        {
            m_instructions.Add(instruction);
            instruction.UpdateBoundingBox(ref m_boundingBox);
        }

        private void WriteArrow(XmlWriter xmlWriter, MarkerType markerType, int markerNumber)
        {
            HtmlTag marker = new HtmlTag("marker");
            marker.AddAttribute("id", "arrow" + markerNumber);
            marker.AddAttribute("orient", "auto");
            marker.AddAttribute("markerUnits", "userSpaceOnUse");
            marker.AddAttribute("markerWidth", MarkerDimension.ToString(CultureInfo.InvariantCulture));
            marker.AddAttribute("markerHeight", MarkerDimension.ToString(CultureInfo.InvariantCulture));

            if (markerType == MarkerType.MarkerEnd)
            {
                // Each arrow is anchored at its tip: (MarkerRefX, MarkerRefY) for the end arrow
                // and (stroke width, MarkerRefY) for the start arrow. This places the point of the
                // arrow on the path's end vertex.
                marker.AddAttribute("refX", MarkerRefX.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                marker.AddAttribute("refX", m_parent.StrokeWidth.ToString(CultureInfo.InvariantCulture));
            }
            marker.AddAttribute("refY", MarkerRefY.ToString(CultureInfo.InvariantCulture));
            marker.StartTag(xmlWriter);
            HtmlTag markerPath = new HtmlTag("path");
            markerPath.AddAttribute("fill", "none");
            markerPath.AddAttribute("stroke", m_parent.Stroke);
            markerPath.AddAttribute("stroke-width", m_parent.StrokeWidth.ToString(CultureInfo.InvariantCulture));
            var sb = new StringBuilder();
            if (markerType == MarkerType.MarkerEnd)
            {
                // With stroke width 2 and multiplier 1, this draws the open chevron 2,2 to 14,8 to
                // 2,14, pointing right; orient auto turns it to follow the path direction.
                sb.AppendFormat(CultureInfo.InvariantCulture, "M{0} {0} ", m_parent.StrokeWidth);
                sb.AppendFormat(CultureInfo.InvariantCulture, "L{0} {1} ", MarkerRefX, MarkerRefY);
                sb.AppendFormat(CultureInfo.InvariantCulture, "L{0} {1} ", m_parent.StrokeWidth, MarkerRefX);
            }
            else
            {
                // The start arrow mirrors the end arrow: 14,2 to 2,8 to 14,14, pointing left.
                sb.AppendFormat(CultureInfo.InvariantCulture, "M{0} {1} ", MarkerRefX, m_parent.StrokeWidth);
                sb.AppendFormat(CultureInfo.InvariantCulture, "L{0} {1} ", m_parent.StrokeWidth, MarkerRefY);
                sb.AppendFormat(CultureInfo.InvariantCulture, "L{0} {0} ", MarkerRefX);
            }
            markerPath.AddAttribute("d", sb.ToString());
            markerPath.StartTag(xmlWriter);
            markerPath.EndTag(xmlWriter);
            marker.EndTag(xmlWriter);
        }

        public void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var d = new StringBuilder();
            foreach (SVGInstruction si in m_instructions)
            {
                si.Write(d);
            }
            var path = new HtmlTag("path");

            if (HasEndMarker || HasStartMarker)
            {
                // Each marker takes its own number from the rendering context, so the arrow ids
                // stay distinct across the output. The defs block is written before the path
                // element that references it.
                int markerIndex = -1;
                HtmlTag defs = new HtmlTag("defs");
                defs.StartTag(xmlWriter);
                if (HasStartMarker)
                {
                   markerIndex = hctx.GetNewSvgMarkerValue();
                   WriteArrow(xmlWriter, MarkerType.MarkerStart, markerIndex);
                   path.AddAttribute("marker-start", string.Format(CultureInfo.InvariantCulture, "url(#arrow{0})", markerIndex));
                }

                if (HasEndMarker)
                {
                    markerIndex = hctx.GetNewSvgMarkerValue();
                    WriteArrow(xmlWriter, MarkerType.MarkerEnd, markerIndex);
                    path.AddAttribute("marker-end", string.Format(CultureInfo.InvariantCulture, "url(#arrow{0})", markerIndex));
                }
                defs.EndTag(xmlWriter);
            }

            if (IsClosed)
            {
                d.Append(" Z");
            }
            // Only the off cases are written; a stroked or filled sub-path leaves stroke and fill
            // to be inherited from enclosing SVG elements.
            if (!m_isStroked)
            {
                path.AddAttribute("stroke", "none");
            }
            if (!m_isFilled)
            {
                path.AddAttribute("fill", "none");
            }
            path.AddAttribute("d", d.ToString());
            path.StartTag(xmlWriter);
            path.EndTag(xmlWriter);
        }

        /// <summary>
        /// Appends only this sub-path's data to a builder shared with other sub-paths; markers and
        /// the fill and stroke flags are not written here.
        /// </summary>
        public void Write(StringBuilder instructions)
        {
            foreach (SVGInstruction si in m_instructions)
            {
                si.Write(instructions);
            }

            if (IsClosed)
            {
                instructions.Append(" Z");
            }
        }

    }
}
