namespace RallaRen {
    /// <summary>
    /// Represents a vertex of the recorded path data.
    /// </summary>
    public class Point
    {
        private long m_x;
        private long m_y;

        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        public Point(long x, long y)
        {
            this.m_x = x;
            this.m_y = y;
        }

        /// <summary>
        /// Returns the point as "x,y".
        /// </summary>
        public override string ToString()
        {
            // Formats as "x,y" with no spaces, for example "100,200".
            return m_x.ToString() + "," + m_y.ToString();
        }
    }
}
