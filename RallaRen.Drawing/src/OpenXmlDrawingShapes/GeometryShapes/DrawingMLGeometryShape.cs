using System.Drawing;
using System.Xml;

namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes
{
    // abstract base class for all different types of geometrical shapes
    // derived classes:
    // - DrawingMLPresetShape
    // - DrawingMLCustomShape
 
    abstract class DrawingMLGeometryShape
    {
        protected DrawingMLElement m_parent;

        protected DrawingMLGeometryShape(DrawingMLElement _parent)
        {
            m_parent = _parent;
        }

        public abstract void Convert();
        public abstract void Draw(XmlWriter writer);
        public abstract bool IsValid { get; }

        public virtual RectangleF? TextBoxRect
        {
            // Text box information is only available for preset shapes and custom ones.
            get { return null; }
        }

        /// <summary>
        /// No-op by default; only shapes that keep their own coordinates override it.
        /// </summary>
        public virtual void AdjustCoordinates(long adjX, long adjY)
        {
        }

        public DrawingMLElement Parent
        {
            get { return m_parent; }
        }
    }
}
