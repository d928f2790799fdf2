using System.Collections.Generic;
using RallaRen;
using RallaRen.VML;
namespace RallaRen {
    internal class BinaryPathParser
    {
        #region attributes
        /// <summary>
        /// Contains all segments of the recores path data.
        /// </summary>
        private List<Segment> m_segments = new List<Segment>();

        /// <summary>
        /// Contains all points of the recored path data.
        /// </summary>
        private List<Point> m_points = new List<Point>();
        #endregion

        #region constructor
        /// <summary>
        /// Class Constructor
        /// </summary>
        public BinaryPathParser(byte[] pSegmentData, byte[] pVertexData, ShapeOfficeVersion shapeOfficeVersion)
        {
            // The segment and vertex readers are independent, so either array may be empty without
            // affecting the other.
            System.IO.BinaryReader segmentDataReader =
                new System.IO.BinaryReader(new System.IO.MemoryStream(pSegmentData));
            System.IO.BinaryReader vertexDataReader =
                new System.IO.BinaryReader(new System.IO.MemoryStream(pVertexData));

            this.Extract(segmentDataReader, vertexDataReader);
        }
        #endregion

        #region accessors
        /// <summary>
        /// Returns the segments of the record pathdata.
        /// </summary>
        public List<Segment> Segments
        {
            get { return m_segments; }
        }

        /// <summary>
        /// Returns the points of the record pathdata.
        /// </summary>
        public List<Point> Points
        {
            get { return m_points; }
        }
        #endregion

        #region methods
        /// <summary>
        /// The segments are recorded as OfficeArt extended variable length integer arrays. Array types are the SpContainer and FOPT sections,
        /// specifically in the pSegmentInfo (segments) and pVertices (points) properties. WordArt property 341 has a generic worArtDef record in a
        /// binary format, not only path data.
        /// </summary>
        /// <param name="pSegmentReader">The reader from whom to read the segment data.</param>
        /// <param name="pVertexReader">The reader from whom to read the vertex data.</param>
        private void Extract(System.IO.BinaryReader pSegmentReader, System.IO.BinaryReader pVertexReader)
        {
            System.UInt16 elemSize = 0;
            long[] valueArray = null;

            //extract the segments
            valueArray = OfficeBinaryUtil.ParseIMsoArray(pSegmentReader, out elemSize);
            if (valueArray != null)
            {
                this.ProcessSegments(valueArray);
            }

            //assign the empty list.
            this.m_points = new List<Point>();

            //Extract the concrete vertexes.
            valueArray = OfficeBinaryUtil.ParseIMsoArray(pVertexReader, out elemSize);
            if (valueArray != null)
            {
                ProcessPoints(valueArray, elemSize);
            }
        }

        private void ProcessSegments(long[] valueArray)
        {
            for (int i = 0; i < valueArray.Length; i++)
            {
                // Values are truncated to 16 bits, matching the segment info width.
                m_segments.Add(new Segment((System.UInt16)valueArray[i]));
            }
        }

        private void ProcessPoints(long[] valueArray, System.UInt16 elemSize)
        {
            long mask = 0xFFFFFFFF;
            int shiftVal = 32;

            // Elements smaller than 8 bytes pack x and y as 16-bit halves, and 8-byte elements
            // pack them as 32-bit halves. In both cases x is the low half.
            if (elemSize < 8)
            {
                mask = 0xFFFF;
                shiftVal = 16;
            }

            for (int i = 0; i < valueArray.Length; i++)
            {
                //defined in unit 1616.
                int yVal = 0;
                int xVal = 0;
                long val = valueArray[i];

                // Masked halves are not sign-extended, so a 16-bit -1 becomes 65535.
                xVal = (int)((val) & mask);
                yVal = (int)((val >> shiftVal) & mask);

                m_points.Add(new Point(xVal, yVal));
            }

        }
        #endregion methods
    }
}
