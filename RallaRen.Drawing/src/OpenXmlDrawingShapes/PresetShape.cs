/*
 * Draws a named preset shape from the preset-shape definitions, sized to the element that owns its
 * DrawingMLPresetShape. Convert looks the name up, flags a few bracket, brace and arc presets so
 * their owner ignores the shape style, and evaluates the geometry. Draw then writes a path element
 * holding each sub-path followed by the owner's own drawings. When the name is unknown, Draw
 * reports an error and writes a plain rectangle instead. The overrides mirror curve control points
 * for flipped shapes and add arrow caps from the outline's head and tail ends.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Xml;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes.PresetShapes;
using DocumentFormat.OpenXml.Drawing;
using Point = System.Windows.Point;

namespace RallaRen.OpenXmlDrawingShapes
{
    class PresetShape : GeometryShapes.PresetShapes.PresetShapeBase
    {
        private readonly DrawingMLPresetShape m_parent;
        private PresetShapeElement m_pathLst;
        private readonly PresetGeometry m_presetGeometry;
        /// <summary>
        /// Set by Convert and false until then, so a shape not yet converted reports IsValid as
        /// false.
        /// </summary>
        private bool m_found;

        public PresetShape(PresetGeometry presetGeometry, DrawingMLPresetShape _parent)
            : base(presetGeometry.Preset.InnerText, presetGeometry.AdjustValueList)
        {
            m_parent = _parent;
            m_presetGeometry = presetGeometry;
        }

        // reads the path information from corresponding element from xml file
        public void Convert()
        {
            // An unknown name leaves m_pathLst null and skips the geometry computation; Draw then
            // takes the fallback branch.
            if (!PresetShapesHandler.HasShape(m_presetGeometry.Preset.InnerText))
            {
                m_found = false;
                return;
            }
            m_found = true;

            m_pathLst = PresetShapesHandler.GetPresetShapeElement(m_presetGeometry.Preset.InnerText);

            string shapeName = m_pathLst.ShapeName;
            switch (shapeName)
            {
                case "leftBrace":
                case "rightBrace":
                case "leftBracket":
                case "rightBracket":
                case "bracePair":
                case "bracketPair":
                case "arc":
                    // These names set the flag on the owning element as a side effect of
                    // conversion.
                    m_parent.Parent.IgnoreShapeStyle = true;
                    break;
            }
            
            ComputePathElements(m_pathLst, new SizeF(m_parent.Parent.Width, m_parent.Parent.Height));
        }

        // write the path information from the m_pathLst into an XMLWriter
        public void Draw(XmlWriter writer)
        {
            if (!m_found)
            {
                // The fallback traces the owner's bounds from 2 * CenterX and 2 * CenterY. With
                // CenterX 50 and CenterY 20, it is the rectangle from (0,0) to (100,40), closed
                // back to the origin.
                ErrorHandler.ReportError(new Exception("Preset shape not found in presetShapeDefinitions.xml")); 

                writer.WriteStartElement("path"); 
                writer.WriteStartElement("sub-path"); 

                writer.WriteAttributeString("is-closed", Boolean.TrueString); 
                writer.WriteAttributeString("is-filled", Boolean.TrueString);
                writer.WriteAttributeString("is-stroked", Boolean.TrueString);

                writer.WriteStartElement("move-to");
                writer.WriteAttributeString("x", 0.ToString());
                writer.WriteAttributeString("y", 0.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("line-to");
                writer.WriteAttributeString("x2", (m_parent.Parent.CenterX * 2).ToString()); 
                writer.WriteAttributeString("y2", 0.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("line-to");
                writer.WriteAttributeString("x2", (m_parent.Parent.CenterX * 2).ToString()); 
                writer.WriteAttributeString("y2", (m_parent.Parent.CenterY * 2).ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("line-to");
                writer.WriteAttributeString("x2", 0.ToString());
                writer.WriteAttributeString("y2", (m_parent.Parent.CenterY * 2).ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("line-to");
                writer.WriteAttributeString("x2", 0.ToString());
                writer.WriteAttributeString("y2", 0.ToString());
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndElement();
                return;
            }
            writer.WriteStartElement("path");

            // Runs before the sub-paths are written because it may drop the first sub-path of the
            // loaded definition.
            AdjustShape();

            foreach (PresetShapeSubpath pss in m_pathLst.SubPaths)
            {
                DrawSubPath(pss, writer);
            }
            // The owner's drawings go inside the same path element, after all the sub-paths.
            m_parent.Parent.WriteDrawings(writer);
            writer.WriteEndElement();
        }

        public Boolean IsValid
        {
            get { return m_found; }
        }
        
        public string ShapeName
        {
            // Falls back to the owner's name before Convert, or when the loaded definition has no
            // name.
            get { return m_pathLst != null && m_pathLst.ShapeName != null ? m_pathLst.ShapeName : m_parent.Parent.ShapeName; }
        }

        /// <summary>
        /// Mirrors inside the owner's bounds on each flipped axis. With a width of 100, a control
        /// point at X 30 becomes 70.
        /// </summary>
        protected override Point FlipPoint(Point point)
        {
            if (m_parent.Parent.ShapeProperties.FlipX)
            {
                point.X = m_parent.Parent.Width - point.X;
            }
            if (m_parent.Parent.ShapeProperties.FlipY)
            {
                point.Y = m_parent.Parent.Height - point.Y;
            }
            return point;
        }

        /// <summary>
        /// Returns without writing anything when any link from the owner to its outline is missing.
        /// Only the head and tail types arrow, triangle and stealth count, and all three map to the
        /// single cap value 'arrow'.
        /// </summary>
        protected override void WriteArrowHeadsAttributes(XmlWriter pen, bool isFirstLineSegment, bool isLastLineSegment)
        {
            if (m_parent == null || m_parent.Parent == null ||
                m_parent.Parent.ShapeProperties == null || m_parent.Parent.ShapeProperties.ShapeOutline == null)
            {
                return;
            }

            bool hasStartArrow = false;
            bool hasEndArrow = false;
            HeadEnd startArrowType = m_parent.Parent.ShapeProperties.ShapeOutline.GetFirstChild<HeadEnd>();
            if (startArrowType != null)
            {
                if (startArrowType.Type == "arrow" || startArrowType.Type == "triangle" || startArrowType.Type == "stealth")
                {
                    hasStartArrow = true;
                }
            }

            TailEnd endArrowType = m_parent.Parent.ShapeProperties.ShapeOutline.GetFirstChild<TailEnd>();
            if (endArrowType != null)
            {
                if (endArrowType.Type == "arrow" || endArrowType.Type == "triangle" || endArrowType.Type == "stealth")
                {
                    hasEndArrow = true;
                }
            }

            if (hasStartArrow && isFirstLineSegment)
            {
                pen.WriteAttributeString("start-line-cap-style", "arrow");
            }
            if (hasEndArrow && isLastLineSegment)
            {
                pen.WriteAttributeString("end-line-cap-style", "arrow");
            }
        }

        /// <summary>
        /// For bracePair, bracketPair and arc, a fill type of None removes the first sub-path from
        /// the loaded definition's list. Other names are left unchanged.
        /// </summary>
        private void AdjustShape()
        {
            string shapeName = m_pathLst.ShapeName;
            switch (shapeName)
            {
                case "bracePair":
                    if (m_parent.Parent.FillType == PathFillModeValues.None)
                    {
                        m_pathLst.SubPaths.RemoveAt(0);
                    }
                    break;
                case "bracketPair":
                    if (m_parent.Parent.FillType == PathFillModeValues.None)
                    {
                        m_pathLst.SubPaths.RemoveAt(0);
                    }
                    break;
                case "arc":
                    if (m_parent.Parent.FillType == PathFillModeValues.None)
                    {
                        m_pathLst.SubPaths.RemoveAt(0);
                    }
                    break;
            }
        }
    }
}
