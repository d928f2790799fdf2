/*
 * Adapts a DrawingML preset geometry to the geometry-shape base by handing conversion, drawing and
 * text-box lookup to a PresetShape built in Convert. Convert must run before Draw, which reads
 * that object without a null check. Before Convert, IsValid is false and TextBoxRect is null.
 */
using System.Drawing;
using System.Xml;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes.PresetShapes;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes
{
    internal class DrawingMLPresetShape : DrawingMLGeometryShape
    {
        private readonly PresetGeometry m_presetShapeGeometry;
        private PresetShape m_presetShape;
        
        public DrawingMLPresetShape(PresetGeometry  _presetShape, DrawingMLElement _parent) : base(_parent)
        {
            m_presetShapeGeometry = _presetShape;
        }

        public override void Convert()
        {
            m_presetShape = new PresetShape(m_presetShapeGeometry, this);
            m_presetShape.Convert();
        }

        public override void Draw(XmlWriter writer)
        {
            // An unknown preset writes nothing here, so the fallback rectangle in PresetShape.Draw
            // is not reached through this path.
            if (!m_presetShape.IsValid)
            {
                return;
            }
            m_presetShape.Draw(writer);
        }

        public override bool IsValid
        {
            get
            {
                if (m_presetShape == null) return false; 
                return m_presetShape.IsValid;
            }
        }

        public override RectangleF? TextBoxRect
        {
            get { return m_presetShape == null ? (RectangleF?)null : m_presetShape.TextBoxRect; }
        }
    }
}
