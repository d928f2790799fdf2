/*
 * Bundles an optional shape anchor and shape colour resolver for the layout engine; whichever one
 * a constructor is not given stays null.
 */
using RallaRen.LayoutEngine;

namespace RallaRen
{
    class PptHostInfo : IHostInfo
    {
        private IShapeAnchor m_shapeAnchor;
        private IShapeColor m_shapeColor;

        public PptHostInfo(IShapeAnchor shapeAnchor)
        {
            m_shapeAnchor = shapeAnchor;
        }

        public PptHostInfo(IShapeColor shapeColor)
        {
            m_shapeColor = shapeColor;
        }

        public PptHostInfo(IShapeAnchor shapeAnchor, IShapeColor shapeColor)
        {
            m_shapeColor = shapeColor;
            m_shapeAnchor = shapeAnchor;
        }

        public IShapeAnchor ShapeAnchor { get { return m_shapeAnchor; } }
        public IShapeColor ShapeColor { get { return m_shapeColor; } }
    }
}
