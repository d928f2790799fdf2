using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using wmlns = DocumentFormat.OpenXml.Wordprocessing;
using vml = DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// This class provide storage and conversion routines for a custom shape from Microsoft Office documents
    /// </summary>
    internal class BinaryCustomShape : BinaryShape
    {
        #region Public methods

        /// <summary>
        /// This function provide conversion for a binary drawing custom shape to openxml vector drawing shape.
        /// Note: Custom Shape conversion is done similarily with shape preset conversion for now. It is needed to add specific code to convert vml paths.
        /// </summary>
        /// <returns>openxml drawing element</returns>
        public override OpenXmlElement BuildOpenXmlElement()
        {
            var retShape = new wmlns.Picture();
            // The base class builds the shape from m_coordSize and properties; the path is added
            // only when one was built.
            var shape = (vml.Shape)base.BuildOpenXmlElement();

            if (!string.IsNullOrEmpty(m_path))
            {
                shape.EdgePath = new StringValue(m_path);
            }

            retShape.Append(shape);
            
            return retShape;
        }

        /// <summary>
        /// This function processes the binary drawing for custom shape.
        /// Binary Drawing structures are recorded properly.
        /// </summary>
        /// <param name="shapeContainer">current shape parsed</param>
        /// <param name="guestType">guest type for current document</param>
        /// <param name="hostInfo">host info for current document</param>
        public override void ExtractProperties(ShapeContainer shapeContainer, GuestType guestType, IHostInfo hostInfo)
        {
            // The first call fills m_properties, which the geometry reads below need.
            base.ExtractProperties(shapeContainer, guestType, hostInfo);

            //Extract original points and segment info from pSegmentInfo and pVertices properties
            ShapeProperty pSegInfo = m_properties.GeometryInfo.SegmentInfo;
            ShapeProperty pVertices = m_properties.GeometryInfo.Vertices;
            uint geoRight = m_properties.GeometryInfo.GeoRight;
            uint geoBottom = m_properties.GeometryInfo.GeoBottom;

            // The coordinate size and path must be set before the second base call, which runs
            // again with them in place.
            ExtractCoordonateSize(geoRight, geoBottom);
            BuildPath(pSegInfo, pVertices);
            base.ExtractProperties(shapeContainer, guestType, hostInfo);
        }

        #endregion
        
        #region Private methods

        /// <summary>
        /// This function build the vml path for shape.
        /// According to microsoft records, the path is built like this:
        /// Points (x,y - see msofbtSpContainer.msofbtSp.Properties.pVertices) are used by path commands (see msofbtSpContainer.msofbtSp.Properties.pSegmentInfo)
        /// </summary>
        /// <param name="pSegInfo">segment info</param>
        /// <param name="pVertices">points</param>
        private void BuildPath(ShapeProperty pSegInfo, ShapeProperty pVertices)
        {
            // Without both the segment and vertex data no path is produced and m_path keeps its
            // previous value.
            if (pSegInfo.opComplex == null || pVertices.opComplex == null)
            {
                // can not built path from points and segments
                return;
            }
            BinaryPathParser parser = new BinaryPathParser(pSegInfo.opComplex, pVertices.opComplex,m_officeVersion);
            StringBuilder path = new StringBuilder();

            // Index into the shared vertex list; each command consumes as many points as it uses,
            // in order.
            ushort currentPoint = 0;
            foreach (Segment seg in parser.Segments)
            {
                try
                {
                    SegmentType type = seg.Type;
                    switch (type)
                    {
                        case SegmentType.MoveTo:
                            {
                                path.Append('m');
                                path.Append(parser.Points[currentPoint].ToString());
                                currentPoint++;
                            }
                            break;
                        case SegmentType.LineTo:
                            {
                                path.Append('l');
                                // The count is capped by the total number of points, not the
                                // number left. Points running out raise an exception that stops
                                // the loop.
                                int count = Math.Min(parser.Points.Count, (int)seg.Count);
                                for (int i = 0; i < count; i++)
                                {
                                    path.Append(parser.Points[currentPoint].ToString());
                                    if (i != count - 1)
                                        path.Append(',');
                                    currentPoint++;
                                }
                            }
                            break;
                        case SegmentType.CurveTo:
                            {
                                path.Append('c');
                                // Each curve uses three points, two control points and an end
                                // point. Example: a count of 2 consumes 6 points.
                                int count = Math.Min(parser.Points.Count, (int)seg.Count);
                                for (int i = 0; i < count; i++)
                                {
                                    path.Append(parser.Points[currentPoint].ToString() + ",");
                                    path.Append(parser.Points[currentPoint + 1].ToString() + ",");
                                    path.Append(parser.Points[currentPoint + 2].ToString());
                                    if (i != count - 1)
                                        path.Append(',');
                                    currentPoint += 3;
                                }
                            }
                            break;
                        case SegmentType.Close:
                            {
                                path.Append('x');
                            }
                            break;
                        case SegmentType.End:
                            {
                                path.Append('e');
                                // An explicit end stops processing, so any later segments are
                                // ignored.
                                m_path = path.ToString();
                                return;
                            }
                        case SegmentType.Escape:
                            {
                                ExtendedSegmentType escapeCode = (ExtendedSegmentType)seg.EscapeCode;
                                switch (escapeCode)
                                {
                                    case ExtendedSegmentType.msopathEllipticalQuadrantX:
                                    case ExtendedSegmentType.msopathEllipticalQuadrantY:
                                        {
                                            // These escapes consume vertices without drawing, so
                                            // the point index stays in step with the later
                                            // commands.
                                            currentPoint += (ushort)seg.VertexCode;
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                            break;
                        case SegmentType.ClientEscape:
                            // continue to extensions
                            break;
                        case SegmentType.Invalid:
                        default:
                            // Invalid segment
                            break;
                    }
                }
                catch (Exception)
                {
                    //Some unsuported command for path
                    break;
                }
                
            }
            if (path.Length > 0)
            {
                // Ensures the path always ends with 'e' even when the segment list had no End
                // command.
                if (!path[path.Length - 1].Equals('e'))
                {
                    path.Append('e');
                }
            }
            // An empty segment list produces an empty path, which BuildOpenXmlElement then leaves
            // off the shape.
            m_path = path.ToString();
        }

        /// <summary>
        /// This function builds the string containing vml coordinates. 
        /// Known coordonate Id = 1057 (BB to Right) and Id = 1058 (BB to Bottom).
        /// Those properies are placed in PropertyTable (msofbtSpContainer.msofbtOPT.PropertyTable.opid)
        /// </summary>
        /// <param name="geoRight">right excursion</param>
        /// <param name="geoBottom">bottom excursion</param>
        private void ExtractCoordonateSize(uint geoRight, uint geoBottom)
        {
            //Extract Right&Bottom properties
            m_coordSize = geoRight.ToString() + "," + geoBottom.ToString();
        }

        #endregion
       
    }
}
