/*
 * Holds a shape's bounding edges as four floats fixed at construction and exposes them to the
 * layout engine through IShapeAnchor.
 */
using RallaRen.LayoutEngine;

namespace RallaRen
{
    class PptShapeAnchor : IShapeAnchor
    {
        private float m_left;
        private float m_top;
        private float m_right;
        private float m_bottom;

        /// <summary>
        /// The arguments are edges, not width and height, in left, top, right, bottom order.
        /// </summary>
        public PptShapeAnchor(float left, float top, float right, float bottom)
        {
            m_left = left;
            m_top = top;
            m_right = right;
            m_bottom = bottom;
        }

        public float Left { get { return m_left; } }
        public float Right { get { return m_right; } }
        public float Top { get { return m_top; } }
        public float Bottom { get { return m_bottom; } }
    }
}
