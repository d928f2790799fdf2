using System;
using System.Linq;
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// This algorithm assigns column index to cells in a row.
   /// The difficulty is that there is no 1:1 mapping between cells in rows.
   /// Some rows may have a cell spanning over several rows
   /// </summary>
   internal class TagCellsAlgorithm
   {
      List<List<int>> m_matrix = new List<List<int>>(100);
      int m_columnCount;
      int m_lastRowIdx = -1;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="columnCount">Total number of columns in table</param>
      public TagCellsAlgorithm(int columnCount)
      {
         this.m_columnCount = columnCount;
      }

      /// <summary>
      /// Tags cells that belong to the given list of rows
      /// </summary>
      /// <param name="row">row to tag</param>
      public void TagCells(XmlObject row)
      {
         if (row == null)
         {
            return;
         }

         int i, j;
         int rowIdx = m_lastRowIdx + 1;
         // Rows are numbered in call order, so TagCells must be called once per row from top to
         // bottom.
         AddRowToMatrix(rowIdx);
         j = 0;

         // tag cells and update cell matrix
         for (i = 0; i != row.Children.Count; i++)
         {
            // skip over any cells that are spanned from above
            while (j != m_columnCount && m_matrix[rowIdx][j] != 0)
            {
               j++;
            }

            // reached the end of the row and could not find an empty cell
            if (j == m_columnCount)
            {
               // Cells that do not fit keep column index -1 and are removed below.
               break;
            }

            TableCell cell = (TableCell)row.Children[i];
            cell.Tag(j);

            // ensure span does not go over the last column
            if (j + cell.ColumnSpan > m_columnCount)
            {
               // Spans are clipped so the cell ends at the last column.
               cell.ColumnSpan = m_columnCount - j;
            }
            // if we're at the last cell, make sure that it fills to the end of table
            // for the case where column width > max cell width
            // meaning that not all cells reach the right table edge
            else if (i == row.Children.Count - 1 && j + cell.ColumnSpan < m_columnCount)
            {
               // count how many columns space to the right of this cell is free of spanning
               for (int colNum =j + cell.ColumnSpan; colNum < m_columnCount; colNum++)
               {
                  // add the first non empty column and then stop
                  if (m_matrix[rowIdx][colNum] != 0)
                  {
                     break;
                  }
                  cell.ColumnSpan++;
               }
            }
            int colSpan = cell.ColumnSpan;
            int rowSpan = cell.RowSpan;
            for (int k = 0; k != rowSpan; k++)
            {
               // Rows below are created in advance so spans reaching down can be recorded before
               // those rows are tagged.
               AddRowToMatrix(rowIdx + k);
               for (int m = 0; m != colSpan; m++)
               {
                  m_matrix[rowIdx + k][j + m]++;
               }
            }
            j += cell.ColumnSpan;
            if (j == m_columnCount)
            {
               break;
            }
         }

         // ignore cells in this row that could not be placed
         row.Children.RemoveAll(cell => ((TableCell)cell).ColumnIndex == -1);
         m_lastRowIdx = rowIdx;
      }

      private void AddRowToMatrix(int rowI)
      {
         if (rowI < m_matrix.Count)
         {
            return;
         }

         // Each new matrix row holds one zero per column, meaning no cell occupies it yet.
         m_matrix.Add(new List<int>(m_columnCount));
         for (int j = 0; j < m_columnCount; j++)
         {
            m_matrix[rowI].Add(0);
         }
      }

   }
}
