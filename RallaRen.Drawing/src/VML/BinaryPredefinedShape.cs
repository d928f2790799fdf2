/*
 * Writes the predefined figures (line, oval, rectangle, round rectangle) of a
 * BinaryDrawingEncapsulation as XML. BinaryPredefinedShapeHelper picks a VML shape object for the
 * figure's type and copies onto it the bounds, the fill or gradient, the stroke, the line caps,
 * the rotation and the flips. It then lets that object draw itself and writes the resulting angle
 * back into the encapsulation. BinaryPredefinedShape, marked obsolete, writes the elements by
 * hand, and its bounding box, stroke, brush and type setters must all be called before DrawShape.
 */
using System;

using TAB_OX = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Vml;
using System.Drawing;
using System.Xml;

namespace RallaRen.VML
{
    /// <summary>
    /// Draws one of the predefined figures (line, oval, rectangle, round rectangle) from the
    /// encapsulated shape's bounds, fill and stroke.
    /// </summary>
    internal class BinaryPredefinedShapeHelper
    {
        /// <summary>
        /// This holds a reference to the caller's encapsulation, so the Rotation that DrawShape
        /// writes back is seen by the caller.
        /// </summary>
        private BinaryDrawingEncapsulation m_binaryDrawingEncapsulation;

        public BinaryPredefinedShapeHelper(BinaryDrawingEncapsulation binaryDrawingEncapsulation)
        {
            m_binaryDrawingEncapsulation = binaryDrawingEncapsulation;
        }



        /// <summary>
        /// Returns without writing anything for Other, the type the encapsulation sets for
        /// path-based custom shapes.
        /// </summary>
        public void DrawShape(XmlWriter pen)
        {
            if (m_binaryDrawingEncapsulation.ShapeType == PredefinedShapeType.Other)
            {
                return;
            }
            VMLPredefShape shape;
            switch (m_binaryDrawingEncapsulation.ShapeType)
            {
                case PredefinedShapeType.Line:
                    shape = new VMLLine();
                    break;
                case PredefinedShapeType.Oval:
                    shape = new VMLOval();
                    break;
                case PredefinedShapeType.Rectangle:
                    shape = new VMLRect();
                    break;
                case PredefinedShapeType.RoundRectangle:
                    shape = new VMLRoundRect();
                    ((VMLRoundRect)shape).ArcSize = m_binaryDrawingEncapsulation.EdgeAngle / 10000f;
                    break;
                // Any type not listed here writes nothing, and the line created below is
                // discarded.
                default:

                    shape = new VMLLine();

                    return;
            }

            // Neither encapsulation constructor sets X, Y, Width or Height, so the caller must
            // assign them first or the box is all zeros.
            shape.BoundingBox = new System.Drawing.RectangleF(m_binaryDrawingEncapsulation.X, m_binaryDrawingEncapsulation.Y, m_binaryDrawingEncapsulation.Width, m_binaryDrawingEncapsulation.Height);

            // A gradient, when present, takes the place of the solid brush; the two are never both
            // set.
            if (m_binaryDrawingEncapsulation.Gradbrush == null)
            {
                shape.Brush = m_binaryDrawingEncapsulation.Brush;
            }
            else
            {
                shape.GradBrush = m_binaryDrawingEncapsulation.Gradbrush;
            }

            // The style starts empty and only the angle and flips are set on it.
            VMLShapeStyle shapeStyle = new VMLShapeStyle("");
            
            shapeStyle.Angle = m_binaryDrawingEncapsulation.Rotation;
            // Flips are only switched on here, so a false flag leaves the style's own default in
            // place.
            if (m_binaryDrawingEncapsulation.FlipX)
            {
                shapeStyle.FlipX = true;
            }
            if (m_binaryDrawingEncapsulation.FlipY)
            {
                shapeStyle.FlipY = true;
            }
            shape.Style = shapeStyle;
            // Both encapsulation constructors create the stroke and brush through SetDrawings, so
            // these references are set for every instance.
            shape.Stroke = m_binaryDrawingEncapsulation.Stroke;
            shape.LineCapStyle = m_binaryDrawingEncapsulation.LineCapStyle;
            shape.Draw(pen);

            // The angle is read back after Draw, so any change made to it while drawing becomes
            // the element's Rotation.
            m_binaryDrawingEncapsulation.Rotation = shape.Style.Angle;
        }
    }
    /// <summary>
    /// Writes shape markup directly without the VML shape classes. A line is written as an open
    /// path from the origin to the far corner of its bounds.
    /// </summary>
    [Obsolete]
    internal class BinaryPredefinedShape
    {
        /// <summary>
        /// An unset box is the default RectangleF, so every coordinate is written as 0.
        /// </summary>
        private RectangleF m_boundingBox;
        private VMLStroke m_stroke;
        private VMLBrush m_brush;
        private PredefinedShapeType m_type;

        /// <summary>
        /// A value that matches no case opens no element, yet WriteEndElement at the end still
        /// runs.
        /// </summary>
        public void DrawShape(XmlWriter pen)
        {
            if (m_type == PredefinedShapeType.Other)
            {
                return;
            }

            switch (m_type)
            {
                case PredefinedShapeType.Rectangle:
                    pen.WriteStartElement("rect");
                    break;
                case PredefinedShapeType.RoundRectangle:
                    pen.WriteStartElement("round-rect");
                    break;
                case PredefinedShapeType.Oval:
                    pen.WriteStartElement("oval");
                    break;
                case PredefinedShapeType.Line:
                    // A line's points are relative to its own bounds: for bounds (10, 20, 100, 50)
                    // it moves to 0,0 and draws to 100,50, while x and y place it at 10, 20.
                    pen.WriteStartElement("path");
                    pen.WriteAttributeString("pos", "absolute");
                    // InvariantCulture keeps the decimal separator a dot whatever the thread
                    // culture is, so 1.5 is never written as 1,5.
                    pen.WriteAttributeString("x", m_boundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteAttributeString("y", m_boundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteAttributeString("bb", m_boundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteStartElement("sub-path");
                    pen.WriteAttributeString("is-closed", System.Boolean.FalseString);
                    pen.WriteStartElement("move-to");
                    pen.WriteAttributeString("x", "0");
                    pen.WriteAttributeString("y", "0");
                    pen.WriteEndElement();
                    pen.WriteStartElement("line-to");
                    pen.WriteAttributeString("x2", m_boundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteAttributeString("y2", m_boundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteEndElement();
                    pen.WriteEndElement();
                    break;
            }
            // Lines already wrote their position and bounds above, so only the other shapes write
            // them here, on the element opened by the switch.
            if (m_type != PredefinedShapeType.Line)
            {
                pen.WriteAttributeString("pos", "absolute");
                pen.WriteAttributeString("x", m_boundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteAttributeString("y", m_boundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The centre is measured from the shape's own origin; for example, a width of 100
                // and a height of 50 give center-x 50 and center-y 25.
                pen.WriteAttributeString("center-x", (m_boundingBox.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteAttributeString("center-y", (m_boundingBox.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteAttributeString("bb", m_boundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + m_boundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Fill and stroke go after every attribute, because XmlWriter cannot add attributes to
            // an element once child content has been written into it.
            WriteDrawings(pen);
            // This closes the element opened in the switch. For a line, the sub-path was already
            // closed before this point.
            pen.WriteEndElement();
            
        }

        /// <summary>
        /// The brush is written before the stroke, and both must have been set through their
        /// setters beforehand.
        /// </summary>
        private void WriteDrawings(XmlWriter pen)
        {
            m_brush.Write(pen);
            m_stroke.Write(pen);
        }


        /// <summary>
        /// These members are write-only, and DrawShape is the only code that reads the values
        /// stored through them.
        /// </summary>
        public RectangleF BoundingBox
        {
            set
            {
                m_boundingBox = value;
            }
        }

        public VMLStroke Stroke
        {
            set
            {
                m_stroke = value;
            }
        }

        public VMLBrush Brush
        {
            set
            {
                m_brush = value;
            }
        }

        /// <summary>
        /// Other makes DrawShape write nothing, and Line selects the path form instead of a closed
        /// figure.
        /// </summary>
        public PredefinedShapeType Type
        {
            set
            {
                m_type = value;
            }
        }
    }
}
