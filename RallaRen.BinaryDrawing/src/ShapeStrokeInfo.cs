namespace RallaRen
{
    /// <summary>
    /// The Appearance class contain the attributes with no direct association to their Open XML equivalent
    /// </summary>
    public class ShapeStrokeInfo
    {
        #region Constructors

        public ShapeStrokeInfo()
        {
        }

        #endregion
        #region Public members
        /// <summary>
        /// Line style( solid/double)
        /// </summary>
        public LineStyleProperties Style
        {
            get
            {
                return m_lineStyle;
            }
            set
            {
                m_lineStyle = value;
            }
        }

        /// <summary>
        /// Line width(1pt/1.5pt/2.5pt/4.5pt)
        /// </summary>
        public double Width
        {
            get
            {
                return m_lineWidth;
            }
            set
            {
                m_lineWidth = value;
            }
        }

        /// <summary>
        /// Line color
        /// </summary>
        public uint? ColorValue
        {
            // Null means no line color was specified, which is different from black.
            get
            {
                return m_colorValue;
            }
            set
            {
                m_colorValue = value;
            }
        }

        /// <summary>
        /// Color opacity
        /// </summary>
        public byte ColorOpacity
        {
            // 255 is fully opaque, which is the default.
            get
            {
                return m_colorOpacity;
            }
            set
            {
                m_colorOpacity = value;
            }
        }

        /// <summary>
        /// Line start arrow
        /// </summary>
        public bool HasStartArrow
        {
            // Both arrow flags default to false, so a line has no arrowheads unless one is set.
            get
            {
                return m_hasStartArrow;
            }
            set
            {
                m_hasStartArrow = value;
            }
        }

        /// <summary>
        /// Line end arrow
        /// </summary>
        public bool HasEndArrow
        {
            get
            {
                return m_hasEndArrow;
            }
            set
            {
                m_hasEndArrow = value;
            }
        }
        #endregion
        #region Private members

        /// <summary>
        /// Line style
        /// </summary>
        private LineStyleProperties m_lineStyle = new LineStyleProperties();
        
        /// <summary>
        /// Line width
        /// </summary>
        private double m_lineWidth = 1.0f;

        /// <summary>
        /// Line color
        /// </summary>
        private uint? m_colorValue = null;
        /// <summary>
        /// Color opacity
        /// </summary>
        private byte m_colorOpacity = 255;

        /// <summary>
        /// Start arrow flag
        /// </summary>
        private bool m_hasStartArrow = false;

        /// <summary>
        /// End arrow flag
        /// </summary>
        private bool m_hasEndArrow = false;

        #endregion

    }
}
