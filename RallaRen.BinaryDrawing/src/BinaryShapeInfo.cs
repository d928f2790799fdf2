using System.Drawing;

namespace RallaRen
{
    /// <summary>
    /// Class provide storage for shape properties (ex: TextRect) 
    /// </summary>
    internal class BinaryShapeInfo : IShapeInfo
    {
        /// <summary>
        /// Null means no text box rectangle has been set for the shape.
        /// </summary>
        private RectangleF? m_textBoxRect;
        
        #region IShapeInfo Members

        public RectangleF? TextBoxRect
        {
            get
            {
                return m_textBoxRect;
            }
            set
            {
                m_textBoxRect = value;
            }
        }

        #endregion
    }
}
