/*
 * Holds a start row and start column, set once in the constructor and exposed read-only.
 */
namespace RallaRen
{
    internal class RowGroupInfo
    {
        int m_startRow;
        int m_startCol;

        public RowGroupInfo(int startRow, int startCol)
        {
            m_startRow = startRow;
            m_startCol = startCol;
        }

        public int StartRow
        {
            get { return m_startRow; }
        }

        public int StartCol
        {
            get { return m_startCol; }
        }
    }
}
