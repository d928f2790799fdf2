using System.Collections.Generic;


namespace RallaRen
{
    /// <summary>
    /// This class contains information about preset shapes. Shape geometry, adjustments, etc.
    /// </summary>
    public class GeometryInfo
    {
        #region Public methods

        /// <summary>
        /// Default geometry is 21600, 21600.
        /// </summary>
        public uint GeoRight
        {
            get
            {
                return m_geoRight;
            }
            set
            {
                m_geoRight = value;
            }
        }

        /// <summary>
        /// Default geometry is 21600, 21600.
        /// </summary>
        public uint GeoBottom
        {
            get
            {
                return m_geoBottom;
            }
            set
            {
                m_geoBottom = value;
            }
        }

        /// <summary>
        /// Contains a set of ((ushort)sorting key, adjustment value) representing adjustment values that makes the shape 'unique'
        /// </summary>
        public Dictionary<ushort, int> Adjustments
        {
            get
            {
                return m_adjustments;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GeometryInfo()
        {
            
        }

        /// <summary>
        /// This function adds an adjustment value, or replaces the value already stored for the id.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="value">value</param>
        public void AddAdjustment(ushort id, int value)
        {
            // Writing the same id again replaces its value instead of throwing.
            if (m_adjustments.ContainsKey(id))
            {
                m_adjustments[id] = value;
            }
            else
            {
                m_adjustments.Add(id, value);
            }
        }

        /// <summary>
        /// Contains the vertices to use for drawing this shape
        /// </summary>
        public ShapeProperty Vertices
        {
            // May be null, and may have a null opComplex, when the shape defines no custom
            // vertices.
            get
            {
                return m_pVertices;
            }
            set
            {
                m_pVertices = value;
            }
        }

        /// <summary>
        /// Contains the set of MoveTo, LineTo, CurveTo, ArcTo, and Close commands describing this shape
        /// </summary>
        public ShapeProperty SegmentInfo
        {
            get
            {
                return m_pSegmentInfo;
            }
            set
            {
                m_pSegmentInfo = value;
            }
        }
        #endregion
        public float Rotation
        {
            get
            {
                return m_rotation;
            }
            set
            {
                m_rotation = value;
            }
        }

        #region Private members

        /// <summary>
        /// This dictionary stores pairs (sorting key, adjustment value)
        /// </summary>
        private Dictionary<ushort, int> m_adjustments = new Dictionary<ushort, int>(10);

        /// <summary>
        /// This represents the right excursion of a shape.
        /// </summary>
        private uint m_geoRight = 21600;

        /// <summary>
        /// This represents the bottom excursion of a shape.
        /// </summary>
        private uint m_geoBottom = 21600;

        /// <summary>
        /// This represents the pVertices property
        /// </summary>
        private ShapeProperty m_pVertices;

        /// <summary>
        ///  This represents the pSegmentInfo property
        /// </summary>
        private ShapeProperty m_pSegmentInfo;

        private float m_rotation = 0.0f;
        
        #endregion
    }
}
