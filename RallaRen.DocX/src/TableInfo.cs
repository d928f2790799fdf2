/*
 * Holds a row count and a column count, both starting at zero.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    internal class TableInfo
    {
        public int RowCount;

        public int ColumnCount;
    }
}
