/*
 * A parsed table row: an ordered list of TableCell objects filled through AddCell or AddCells and
 * read by index. CellsCount and cellsCount both return the current cell count.
 */
using System.Collections.Generic;

using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;


using RallaRen.OfficeBinaryRecords;


namespace RallaRen
{
    class TableRow
    {
        List<TableCell> m_cells;

        public int CellsCount
        {
            get
            {
                return m_cells.Count;
            }
        }

        /// <summary>
        /// An index outside 0..CellsCount−1 throws, as for List; the setter replaces a cell and
        /// cannot append one.
        /// </summary>
        public TableCell this[int index]
        {
            get
            {
                return m_cells[index];
            }
            set
            {
                m_cells[index] = value;
            }
        }

        public int cellsCount
        {
            get 
            { 
                return m_cells.Count; 
            }
        }

        public TableRow()
        {
            m_cells = new List<TableCell>(10);
        }

        public void AddCell(TableCell cell)
        {
            m_cells.Add(cell);            
        }

        /// <summary>
        /// Appends in the given list's order after the cells already held.
        /// </summary>
        public void AddCells(List<TableCell> newCells)
        {
            foreach (TableCell cell in newCells)
            {
                m_cells.Add(cell);
            }
        }
    }
}
