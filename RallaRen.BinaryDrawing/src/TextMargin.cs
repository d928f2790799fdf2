namespace RallaRen
{
    /// <summary>
    /// Text insets for a shape, with defaults of 4.9 top and bottom and 9.8 left and right.
    /// </summary>
    public class TextMargin
    {
        public TextMargin()
        {
        }

        /// <summary>
        /// The same default applies to top and bottom; a margin that is never set keeps it.
        /// </summary>
        private double m_top = 4.9;
        /// <summary>
        /// This represents the top margin of the text in the shape
        /// </summary>
        public double Top
        {
            get
            {
                return m_top;
            }
            set
            {
                m_top = value;
            }
        }

        private double m_bottom = 4.9;
        /// <summary>
        /// This represents the bottom margin of the text in the shape
        /// </summary>
        public double Bottom
        {
            get
            {
                return m_bottom;
            }
            set
            {
                m_bottom = value;
            }
        }

        /// <summary>
        /// Horizontal defaults are twice the vertical ones.
        /// </summary>
        private double m_left = 9.8;
        /// <summary>
        /// This represents the left margin of the text in the shape
        /// </summary>
        public double Left
        {
            get
            {
                return m_left;
            }
            set
            {
                m_left = value;
            }
        }

        private double m_right = 9.8;
        /// <summary>
        /// This represents the right margin of the text in the shape
        /// </summary>
        public double Right
        {
            get
            {
                return m_right;
            }
            set
            {
                m_right = value;
            }
        }
    }
}
