/*
 * Turns the path definitions of a preset shape into path XML for a shape of a given pixel size. A
 * subclass first calls ComputePathElements, which creates the GeometryProcessor that evaluates
 * adjustment values and formulas and derives the text box. DrawSubPath then writes one sub-path
 * per call, resolving each coordinate through that processor and scaling it into the shape's size.
 * Subclasses hook into drawing only through FlipPoint, for control points, and
 * WriteArrowHeadsAttributes, for line segments.
 */
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Xml;
using DocumentFormat.OpenXml.Drawing;
using Point = System.Windows.Point;

namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes.PresetShapes
{
    public abstract class PresetShapeBase
    {
        /// <summary>
        /// Preset name as given in the document; subclasses use it to look up their definitions.
        /// </summary>
        protected readonly string _shapeName;
        private readonly AdjustValueList _adjustValueList;
        /// <summary>
        /// Null until ComputePathElements runs. GetPathValue_Pixels and GetAngleValue_Degrees
        /// dereference it, so drawing before that call fails.
        /// </summary>
        private GeometryProcessor _geometryProcessor;
        /// <summary>
        /// Target size in pixels that path coordinates are scaled to; set at the end of
        /// ComputePathElements.
        /// </summary>
        private SizeF _size;

        protected PresetShapeBase(string shapeName, AdjustValueList adjustValueList)
        {
            _shapeName = shapeName;
            _adjustValueList = adjustValueList;
        }

        /// <summary>
        /// Null before ComputePathElements. Afterwards it is whatever the processor computed from
        /// the definition's text-box rule.
        /// </summary>
        public RectangleF? TextBoxRect
        {
            get
            {
                if (_geometryProcessor != null)
                {
                    return (RectangleF?)_geometryProcessor.TextBoxRect;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// When the document has adjustment values that parse to non-null, they replace the values
        /// stored on the definition object itself before the formulas are evaluated. From then on
        /// the definition carries this shape's values.
        /// </summary>
        protected void ComputePathElements(PresetShapeElement m_pathLst, SizeF size)
        {
            _geometryProcessor = new GeometryProcessor(m_pathLst.ShapeName, size.Width, size.Height);
            if (_adjustValueList != null)
            {
                var adjustmentValues = _geometryProcessor.ParseAdjustmentValues(_adjustValueList);
                if (adjustmentValues != null)
                {
                    m_pathLst.AdjustmentValues = adjustmentValues;
                }
            }

            _geometryProcessor.ComputePathElements(m_pathLst.AdjustmentValues, m_pathLst.Formulas, m_pathLst.TextBoxRect);
            _size = size;
        }

        // write arrow-heads to the pen (can be overwritten by derived classes)
        protected virtual void WriteArrowHeadsAttributes(XmlWriter pen, bool isFirstLineSegment, bool isLastLineSegment)
        { }

        // flip points (can be overwritten by derived classes - e.g. PresetShape)
        protected virtual Point FlipPoint(Point point)
        {
            return point;
        }

        // write the sub path element from shapes xml file into the XMLWriter
        protected void DrawSubPath(PresetShapeSubpath pss, XmlWriter pen)
        {
            // A sub-path that is neither stroked nor filled produces no output at all.
            if (!pss.Stroke && pss.Fill == "none")
            {
                return;
            }
            bool isSubPathOpen = false; // is set to true when we are in a sub-path. If still open at the end it will be closed; needed because a new sub-path might begin and end somehow unexpectedly.
            // currentPoint tracks the pen and is where an ArcTo starts. startPoint is where Close
            // draws back to.
            PointF currentPoint = new PointF();
            PointF startPoint = new PointF();
            Point point1;
            Point point2;

            foreach (PathCommand pathCommand in pss.PathCommands)
            {
                double x = 0;
                double y = 0;
                switch (pathCommand.Type)
                {
                    case LineType.MoveTo: // start a new sub-path
                        {
                            // A MoveTo while a sub-path is open ends that sub-path, so consecutive
                            // MoveTo commands yield separate sub-path elements.
                            if (isSubPathOpen)
                            {
                                pen.WriteEndElement();
                            }
                            isSubPathOpen = true;

                            GetPathValue_Pixels(pss, true, pathCommand.Parameters[0], out x);
                            GetPathValue_Pixels(pss, false, pathCommand.Parameters[1], out y);

                            currentPoint.X = (float)x; // set end point of command
                            currentPoint.Y = (float)y;
                            startPoint.X = currentPoint.X; // remember the point for the 'close' parameter
                            startPoint.Y = currentPoint.Y;

                            pen.WriteStartElement("sub-path");
                            // is-closed is always written as false. Closing is expressed by the
                            // explicit line back to startPoint in the Close case.
                            pen.WriteAttributeString("is-closed", bool.FalseString);
                            if (pss.Fill == "none")
                            {
                                pen.WriteAttributeString("is-filled", bool.FalseString);
                            }
                            else
                            {
                                pen.WriteAttributeString("is-filled", bool.TrueString);
                            }

                            pen.WriteStartElement("move-to");
                            pen.WriteAttributeString("x", currentPoint.X.ToString(CultureInfo.InvariantCulture));
                            pen.WriteAttributeString("y", currentPoint.Y.ToString(CultureInfo.InvariantCulture));
                            pen.WriteEndElement();
                        }
                        break;
                    case LineType.LineTo:
                        pen.WriteStartElement("line-to");
                        x = 0;
                        y = 0;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[0], out x);
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[1], out y);
                        currentPoint.X = (float)x;
                        currentPoint.Y = (float)y;

                        pen.WriteAttributeString("x2", currentPoint.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("y2", currentPoint.Y.ToString(CultureInfo.InvariantCulture));

                        // Index 1 stands for the first line segment, so in a sub-path that begins
                        // with MoveTo, the LineTo right after it can get a start arrow. Only the
                        // last command can get an end arrow.
                        if (pss.PathCommands.Count >= 2)
                        {
                            WriteArrowHeadsAttributes(pen, pss.PathCommands[1] == pathCommand, pss.PathCommands[pss.PathCommands.Count - 1] == pathCommand);
                        }

                        pen.WriteEndElement();
                        break;
                    case LineType.CubicBezierTo:
                        pen.WriteStartElement("curve-to");
                        point1 = new Point();
                        point2 = new Point();
                        x = 0;
                        y = 0;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[0], out x); //cp1
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[1], out y);
                        point1.X = x;
                        point1.Y = y;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[2], out x); //cp2
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[3], out y);
                        point2.X = x;
                        point2.Y = y;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[4], out x); //endpoint
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[5], out y);
                        currentPoint.X = (float)x;
                        currentPoint.Y = (float)y;

                        // Only the control points pass through FlipPoint; the end point is written
                        // as computed.
                        point1 = FlipPoint(point1);
                        point2 = FlipPoint(point2);

                        pen.WriteAttributeString("cp1-x", point1.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("cp1-y", point1.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("cp2-x", point2.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("cp2-y", point2.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("x2", currentPoint.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("y2", currentPoint.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteEndElement();
                        break;
                    case LineType.ArcTo:
                        double height;
                        double width;
                        // The first two parameters are scaled as an x value and a y value into
                        // width and height. The last two are angles, converted to degrees.
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[0], out width);
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[1], out height);

                        double startAngle;
                        GetAngleValue_Degrees(pathCommand.Parameters[2], out startAngle);
                        double swingAngle;
                        GetAngleValue_Degrees(pathCommand.Parameters[3], out swingAngle);

                        // The arc starts at the current point, and its computed end point becomes
                        // the new current point, so the next command continues from where the arc
                        // ends.
                        var arcToCmd = DrawingUtil.ComputeArcToCommandInfo(currentPoint, height, width, startAngle, swingAngle, false, false);
                        DrawingUtil.WriteArcToCommand(pen, arcToCmd);

                        currentPoint = arcToCmd.EndPoint;
                        break;

                    case LineType.Close:
                        // Close draws an explicit line back to the MoveTo point and ends the
                        // sub-path element. isSubPathOpen is cleared so a later MoveTo does not
                        // end the element again.
                        pen.WriteStartElement("line-to");
                        pen.WriteAttributeString("x2", startPoint.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("y2", startPoint.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteEndElement();
                        pen.WriteEndElement();
                        isSubPathOpen = false;
                        break;

                    case LineType.QuadBezierTo:
                        pen.WriteStartElement("quad-bez-to");
                        point1 = new Point();
                        x = 0;
                        y = 0;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[0], out x); //cp1
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[1], out y);
                        point1.X = x;
                        point1.Y = y;
                        GetPathValue_Pixels(pss, true, pathCommand.Parameters[2], out x); //endpoint
                        GetPathValue_Pixels(pss, false, pathCommand.Parameters[3], out y);
                        currentPoint.X = (float)x;
                        currentPoint.Y = (float)y;

                        point1 = FlipPoint(point1);

                        pen.WriteAttributeString("x1", point1.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("y1", point1.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("x2", currentPoint.X.ToString(CultureInfo.InvariantCulture));
                        pen.WriteAttributeString("y2", currentPoint.Y.ToString(CultureInfo.InvariantCulture));
                        pen.WriteEndElement();
                        break;
                }
            }
            // A sub-path left open because no Close came is ended here, which keeps the XML
            // elements balanced.
            if (isSubPathOpen)
            {
                pen.WriteEndElement();
            }
        }

        /// <summary>
        /// Evaluates the parameter through the processor, then scales it from the sub-path's own
        /// coordinate space to the target size. For example, a raw x of 10800 in a sub-path 21600
        /// wide, drawn at 200 pixels, gives 10800 * 200 / 21600 = 100. A sub-path without width and
        /// height info has its raw value truncated to a long and converted from EMU to pixels.
        /// </summary>
        private void GetPathValue_Pixels(PresetShapeSubpath pss, bool isX, string xmlElement, out double value)
        {
            double rawValue;
            _geometryProcessor.GetRawValue(xmlElement, out rawValue);

            // Convert the coordinates from shape space to picture space:
            if (pss != null && pss.HasWHInfo)
            {
                if (isX)
                {
                    value = rawValue * _size.Width / pss.Width;
                }
                else
                {
                    value = rawValue * _size.Height / pss.Height;
                }
            }
            else
            {
                // a formula (mostly the camera formula) does not provide w & h info, 
                // so we assume rawValue is given in EMU and convert it to pixel.
                value = DrawingUtil.EMUToPixel((long)rawValue);
            }
        }
        
        /// <summary>
        /// With the 1/60000-degree unit described below, a raw value of 5400000 gives 90 degrees.
        /// The raw value is truncated to a long first.
        /// </summary>
        private void GetAngleValue_Degrees(string xmlElement, out double value)
        {
            double rawValue;
            // angle is given in 1/60000 of degree but we must convert it to degree
            _geometryProcessor.GetRawValue(xmlElement, out rawValue);
            value = DrawingUtil.OOST_AngleToDegrees((long)rawValue);
        }
    }
}
