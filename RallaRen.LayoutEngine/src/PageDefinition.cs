/*
 * Holds a page's fixed size and default tab stop width together with four margins that stay
 * settable after construction. Every shorter constructor chains into the seven-argument one.
 * Omitted tab widths come from LayoutInfo.PageDefinition.DefaultTabStopWidth, and a single margin
 * value fills all four sides. The copy constructor copies all seven values, so later margin
 * changes on either object do not affect the other.
 */
namespace RallaRen.LayoutEngine
{
    public class PageDefinition
    {
        /// <summary>
        /// Width, height and tab stop width have getters only, so they are fixed once the
        /// constructor runs; only the margins can change later.
        /// </summary>
        private float m_width;
        private float m_height;
        private float m_defaultTabStopWidth;
        private float m_marginLeft;
        private float m_marginRight;
        private float m_marginTop;
        private float m_marginBottom;
        /// <summary>
        /// Margins are writable so callers can adjust an existing definition, for example when a
        /// spreadsheet section supplies its own margins.
        /// </summary>
        public float MarginLeft
        {
            get { return m_marginLeft; }
            set { m_marginLeft = value; }
        }

        public float MarginRight
        {
            get { return m_marginRight; }
            set { m_marginRight = value; }
        }

        public float MarginBottom
        {
            get { return m_marginBottom; }
            set { m_marginBottom = value; }
        }

        public float MarginTop
        {
            get { return m_marginTop; }
            set { m_marginTop = value; }
        }

        public float DefaultTabStopWidth
        {
            get { return m_defaultTabStopWidth; }
        }

        public float Width
        {
            get { return m_width; }
        }

        public float Height
        {
            get { return m_height; }
        }

        public PageDefinition(float width, float height, float marginLeft, float marginRight, float marginTop, float marginBottom,
            float defaultTabStopWidth)
        {
            m_width = width;
            m_height = height;
            m_marginLeft = marginLeft;
            m_marginRight = marginRight;
            m_marginTop = marginTop;
            m_marginBottom = marginBottom;
            m_defaultTabStopWidth = defaultTabStopWidth;
        }

        /// <summary>
        /// Same as the full constructor but takes the tab stop width from LayoutInfo's default.
        /// </summary>
        public PageDefinition(float width, float height, float marginLeft, float marginRight, float marginTop, float marginBottom)
            : this(width, height, marginLeft, marginRight, marginTop, marginBottom, LayoutInfo.PageDefinition.DefaultTabStopWidth)
        {
        }

        /// <summary>
        /// Passes the one margin value to all four sides, so HasSameMargin on the result returns
        /// true.
        /// </summary>
        public PageDefinition(float width, float height, float margin, float defaultTabStopWidth)
            : this(width, height, margin, margin, margin,margin, defaultTabStopWidth)
        {
        }

        public PageDefinition(float width, float height, float margin)
            : this(width, height, margin, LayoutInfo.PageDefinition.DefaultTabStopWidth)
        {
        }

        /// <summary>
        /// Builds a separate object from another definition's current values, including any margins
        /// changed after it was constructed.
        /// </summary>
        public PageDefinition(PageDefinition pageDefinition)
            : this(pageDefinition.Width, pageDefinition.Height, pageDefinition.MarginLeft, pageDefinition.MarginRight,
                pageDefinition.MarginTop, pageDefinition.MarginBottom, pageDefinition.DefaultTabStopWidth)
        {
        }


        /// <summary>
        /// Uses exact float equality, so 10f and 10.0001f count as different margins.
        /// </summary>
        internal bool HasSameMargin()
        {
            return MarginLeft == MarginRight && MarginRight == MarginTop && MarginTop == MarginBottom;
        }
    }
}
