/*
 * Carries the resource map and per-page counters that elements use while one page is written, so
 * each element can ask for numbers that no other element on that page gets.
 */
using RallaRen.Silverlight;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class HtmlRenderingContext
    {
        #region Private variables

        private readonly ResourceMap m_map;
        private int m_gradientNumber;
        private readonly int m_pageNumber;
        /// <summary>
        /// Starts at -1 and is pre-incremented, so the first value returned is 0.
        /// </summary>
        private int m_bboxCounter = -1;
        private int m_svgMarkerCounter = -1;

        #endregion

        #region Constructor

        public HtmlRenderingContext(ResourceMap map, int pageNumber)
        {
            m_map = map;
            m_pageNumber = pageNumber;
        }

        #endregion

        #region Public Member methods

        public int GetNewBBoxValue()
        {
            return ++m_bboxCounter;
        }

        public int GetNewSvgMarkerValue()
        {
            return ++m_svgMarkerCounter;
        }

        /// <summary>
        /// The counter starts at 0 and is pre-incremented, so the first id on page 3 is "3_1". The
        /// page-number prefix keeps ids from different pages distinct.
        /// </summary>
        public string GetNewGradientValue()
        {
            return string.Format("{0}_{1}", m_pageNumber, ++m_gradientNumber);
        }

        #endregion

        #region Public Member fields

        public ResourceMap ResourceMap
        {
            get { return m_map; }
        }

        /// <summary>
        /// Not set by the constructor, so it keeps its type's default until a caller assigns it.
        /// </summary>
        public RenderingMode RenderingMode { get; set; }

        #endregion
    }
}
