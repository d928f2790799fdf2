/*
 * Small adapters that pass an XLS shape's colour conversion and its placement rectangle to the
 * shared drawing converter through IShapeColor, IShapeAnchor and IHostInfo. ShapeObject and
 * TextObject build an XlsShapeAnchor from a place holder's edges, pair it with an XlsShapeColor
 * inside an XlsHostInfo, and hand that to BinaryDrawingConverter.
 */
using System;

namespace RallaRen
{
    internal class XlsShapeColor : IShapeColor
    {
        public XlsShapeColor()
        {
        }

        public string GetShapeColor(UInt32 colorValue)
        {
            // Delegates to Util.GetRgb with both extra arguments left null.
            return Util.GetRgb(colorValue, null, null);
        }
    }

    internal class XlsShapeAnchor : IShapeAnchor
    {
        float m_left;
        float m_top;
        float m_right;
        float m_bottom;

        /// <summary>
        /// Stores edges rather than a size; callers pass left + width and top + height for Right
        /// and Bottom.
        /// </summary>
        public XlsShapeAnchor(float left, float top, float right, float bottom)
        {
            this.m_left = left;
            this.m_top = top;
            this.m_right = right;
            this.m_bottom = bottom;
        }

        public float Left
        {
            get { return this.m_left; }
        }

        public float Right
        {
            get { return this.m_right; }
        }

        public float Top
        {
            get { return this.m_top; }
        }

        public float Bottom
        {
            get { return this.m_bottom; }
        }
    }

    internal class XlsHostInfo : IHostInfo
    {
        IShapeAnchor m_shapeAnchor;
        IShapeColor m_shapeColor;

        /// <summary>
        /// A member not given to the chosen constructor stays null.
        /// </summary>
        public XlsHostInfo(IShapeAnchor shapeAnchor)
        {
            this.m_shapeAnchor = shapeAnchor;
        }

        public XlsHostInfo(IShapeColor shapeColor)
        {
            this.m_shapeColor = shapeColor;
        }

        public XlsHostInfo(IShapeAnchor shapeAnchor, IShapeColor shapeColor)
        {
            this.m_shapeColor = shapeColor;
            this.m_shapeAnchor = shapeAnchor;
        }

        public IShapeAnchor ShapeAnchor
        {
            get { return m_shapeAnchor; }
        }

        public IShapeColor ShapeColor
        {
            get { return m_shapeColor; }
        }
    }
}
