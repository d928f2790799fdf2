/*
 * Holds the fill settings of a shape as settable values with defaults and no logic of its own; the
 * shade colors and the fill color string are public fields rather than properties.
 */
namespace RallaRen
{
    /// <summary>
    /// The Appearance class contain the attributes with no direct association to their Open XML equivalent
    /// </summary>
    public class ShapeFillInfo
    {
        #region Constructors
        /// <summary>
        /// The constructor sets nothing; all defaults come from the field initializers.
        /// </summary>
        public ShapeFillInfo()
        {
        }

        #endregion
        #region Public methods
        /// <summary>
        /// Fill style( solid/double)
        /// </summary>
        public FillStyleProperties Style
        {
            // Style starts as a new FillStyleProperties instance, so it is not null unless it is
            // set to null.
            get
            {
                return m_fillStyle;
            }
            set
            {
                m_fillStyle = value;
            }
        }

        /// <summary>
        /// Fill color
        /// </summary>
        public uint? ColorValue
        {
            // Null, the default, means no fill color has been set.
            get
            {
                return m_colorValue;
            }
            set
            {
                m_colorValue = value;
            }
        }

         public int FillAngle
        {
            get
            {
                return fillAngle;
            }
            set
            {
                fillAngle = value;
            }
        }

        /// <summary>
        /// FillType starts as an empty string rather than null.
        /// </summary>
        public string FillType
        {
            get
            {
                return filltype;
            }
            set
            {
                filltype = value;
            }
        }

        /// <summary>
        /// FillBackOpacity starts at 0x00010000, while FillFocus, FillToLeft and FillToTop start at
        /// zero.
        /// </summary>
        public uint FillBackOpacity
        {
            get
            {
                return fillBackOpacity;
            }
            set
            {
                fillBackOpacity = value;
            }
        }

        public uint FillFocus
        {
            get
            {
                return fillFocus;
            }
            set
            {
                fillFocus = value;
            }
        }

        public uint FillToLeft
        {
            get
            {
                return fillToLeft;
            }
            set
            {
                fillToLeft = value;
            }
        }

        public uint FillToTop
        {
            get
            {
                return fillToTop;
            }
            set
            {
                fillToTop = value;
            }
        }

        /// <summary>
        /// Color opacity
        /// </summary>
        public byte ColorOpacity
        {
            // ColorOpacity starts at 255, the largest byte value.
            get
            {
                return m_colorOpacity;
            }
            set
            {
                m_colorOpacity = value;
            }
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Fill style
        /// </summary>
        private FillStyleProperties m_fillStyle = new FillStyleProperties();

        /// <summary>
        /// Fill color
        /// </summary>
        private uint? m_colorValue = null;
        /// <summary>
        /// Public field left null until it is assigned; nothing in this class creates it.
        /// </summary>
        public ShadeColor shadeColors;
        /// <summary>
        /// Backs FillAngle and starts at 0.
        /// </summary>
        private int fillAngle = 0;
        private string filltype = "";

        /// <summary>
        /// Color opacity
        /// </summary>
        private byte m_colorOpacity = 255;
        /// <summary>
        /// Public string field, empty by default, kept alongside the typed fill settings.
        /// </summary>
        public string fillColors = "";
        private uint fillBackOpacity = 0x00010000;
        private uint fillFocus = 0x00000000;
        private uint fillToLeft = 0x00000000;
        private uint fillToTop = 0x00000000;
        #endregion
    }
}
