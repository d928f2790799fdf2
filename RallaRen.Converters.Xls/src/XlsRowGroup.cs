using System.Xml;
using System.Collections.Generic;

namespace RallaRen    
{
    internal class XlsRowGroup
    {
        public XlsRowGroup(XlsSheet xlsSheet,XlsDocument xlsDocument)
        {
            m_xlsSheetParent = xlsSheet;
            m_xlsDocumentParent = xlsDocument;
        }

        public void AddCell(XlsCell cell)
        {
            if(cell == null)
                return;
                        
            int cellRowIndex = cell.RowIndex;
            int makeUpIndex = 0;
            
            if(m_cells.ContainsKey(cellRowIndex))            
            {                
                if(m_cells[cellRowIndex].Count != 0)
                    makeUpIndex = m_cells[cellRowIndex][m_cells[cellRowIndex].Count - 1].ColumnIndex + 1;
                
                for(int k=makeUpIndex;k < cell.ColumnIndex;k++)
                    m_cells[cellRowIndex].Add(null);
            }

            if(m_cells.ContainsKey(cellRowIndex))
                m_cells[cellRowIndex].Add(cell);                
            else
            {
                List<XlsCell> listCells = new List<XlsCell>();
                listCells.Add(cell);
                m_cells.Add(cellRowIndex,listCells);
            }
        }

        public void AddRow(ROW row)
        {
            if(row == null)
                return;

            int makeUp = m_lastProcessedRow + 1;
            if(m_rowIdxList.Count != 0)
                makeUp = m_rowIdxList[m_rowIdxList.Count - 1] + 1;

            for(int i=makeUp;i < row.RowNumber;i++)
            {
                m_rowIdxList.Add(i);
                m_cells.Add(i,new List<XlsCell>(MaxColumnNumber));
            }

            m_rowIdxList.Add(row.RowNumber);

            if(!m_cells.ContainsKey(row.RowNumber))
                m_cells.Add(row.RowNumber,new List<XlsCell>(MaxRowNumber));
        }

        public void AddDBCell(DBCELL dbcell)
        {
            if (dbcell.RowGroupStartOffset == 0)
            {
                int makeUp = m_lastProcessedRow + 1;
                if (m_rowIdxList.Count != 0)
                    makeUp = m_rowIdxList[m_rowIdxList.Count - 1] + 1;

                for (int i = makeUp; i < makeUp + 32; i++)
                {
                    m_rowIdxList.Add(i);
                    m_cells.Add(i, new List<XlsCell>());
                }
            }
        }

        public void Process(List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if(m_rowIdxList.Count < MaxRowNumber)
                return;

            int lastProcessedRowIndex = MaxRowNumber-1;
            m_lastProcessedRow = m_rowIdxList[lastProcessedRowIndex];

            while(m_lastProcessedRow != m_rowIdxList[m_rowIdxList.Count - 1]) 
            {
                if(!SpanOnRow(m_lastProcessedRow))
                    break;

                m_lastProcessedRow++;   
                lastProcessedRowIndex++;
            }

            if (SpanOnRow(m_lastProcessedRow))
                return;
            
            Write(m_xlsDocumentParent.XmlWriter, lastProcessedRowIndex,spreadSheetInfoList);            
            ClearProcessedData(lastProcessedRowIndex);
        }

        public void Finish(List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if(m_rowIdxList.Count == 0)
            {
                if(m_xlsSheetParent.GetDrawingObjectsConverter.MainGroupObject != null)
                {
                    m_xlsDocumentParent.XmlWriter.WriteStartElement("section");
                    m_xlsDocumentParent.XmlWriter.WriteAttributeString("file-type","xls");

                    m_xlsSheetParent.GetDrawingObjectsConverter.MainGroupObject.Write(m_xlsDocumentParent.XmlWriter,m_xlsDocumentParent,m_xlsSheetParent,0,0);

                    m_xlsDocumentParent.XmlWriter.WriteEndElement();
                    spreadSheetInfoList.Add(new SpreadSheetInfo(0,0,0,0));
                    return;
                }
            }
            Write(m_xlsDocumentParent.XmlWriter, m_rowIdxList.Count-1,spreadSheetInfoList);            
            ClearProcessedData(m_rowIdxList.Count-1);
        }

        private bool SpanOnRow(int rowIdx)
        {
            if(m_xlsSheetParent.Mergecells != null)
            {
                foreach(REF refStruc in m_xlsSheetParent.Mergecells.RefStructureList)
                    if((rowIdx >= refStruc.FirstRow) && (rowIdx < refStruc.LastRow))                    
                        return true;
            }
            foreach (REF refStruc in m_xlsSheetParent.DrawingRefs)
                if ((rowIdx >= refStruc.FirstRow) && (rowIdx < refStruc.LastRow))
                    return true;
            return false;
        }

        private bool SpanOnColumn(int colNumber)
        {
            if(m_xlsSheetParent.Mergecells != null)
            {
                foreach(REF refStruc in m_xlsSheetParent.Mergecells.RefStructureList)
                    if((colNumber >= refStruc.FirstColumn) && (colNumber < refStruc.LastColumn) )                    
                        return true;
            }
            foreach (REF refStruc in m_xlsSheetParent.DrawingRefs)
                if ((colNumber >= refStruc.FirstColumn) && (colNumber <= refStruc.LastColumn))
                    return true;
            return false;
        }

        private List<int> ColumnIndexList()
        {
            int currentColumn = 0;
            List<int> columnIdxList = new List<int>(MaxColumnNumber);
            columnIdxList.Add(0);
            if(m_xlsSheetParent.GetTableDimension() != null)
            {                             
                while( ( currentColumn+MaxColumnNumber) < m_xlsSheetParent.GetTableDimension().LastCol)
                {
                    currentColumn += MaxColumnNumber;
                    while( currentColumn < m_xlsSheetParent.GetTableDimension().LastCol)
                    {
                        if(SpanOnColumn(currentColumn))
                            currentColumn++;
                        else
                        {
                            columnIdxList.Add(currentColumn);
                            break;
                        }
                    }
                }
                if( columnIdxList[columnIdxList.Count - 1] < m_xlsSheetParent.GetTableDimension().LastCol)                
                    columnIdxList.Add(m_xlsSheetParent.GetTableDimension().LastCol);                
            }            
            return columnIdxList;
        }

        private void Write(XmlWriter xmlWriter, int lastProcessedRowIndex,List<SpreadSheetInfo> spreadSheetInfoList)
        {                
            SetCellsSpans();
            
            List<int> sectionColumnIdx = ColumnIndexList();

            if (sectionColumnIdx.Count == 1 || m_rowIdxList.Count == 0)
                return;

            for(int i=0;i < sectionColumnIdx.Count - 1;i++)
            {
                xmlWriter.WriteStartElement("section");
                xmlWriter.WriteAttributeString("file-type","xls");

                bool containsGraphicElement = false;
                // A drawing goes to the section that holds its top-left cell: a row group ends where
                // the next one starts, and the last row group and column section also take the
                // drawings past the cells.
                REF sectionRefStructure = new REF(m_rowIdxList[0], lastProcessedRowIndex + 1 < m_rowIdxList.Count ? m_rowIdxList[lastProcessedRowIndex + 1] : int.MaxValue,
                    sectionColumnIdx[i], i + 2 < sectionColumnIdx.Count ? sectionColumnIdx[i + 1] : int.MaxValue);
                
                foreach(IXlsDrawingObject drawingObject in m_xlsSheetParent.GetDrawingObjectsConverter.GetElementsInRange(sectionRefStructure,null))
                {
                    if(drawingObject.Anchor != null)
                        containsGraphicElement = true;
                    drawingObject.Write(m_xlsDocumentParent.XmlWriter,m_xlsDocumentParent,m_xlsSheetParent,m_xlsSheetParent.GetXDelay(sectionColumnIdx[i]),m_xlsSheetParent.GetYDelay(m_rowIdxList[0]));    
                }
                
                var startColNumber = sectionColumnIdx[i];
                var endColNumber = sectionColumnIdx[i + 1];

                xmlWriter.WriteStartElement("table");
                
                int LastColNumber = endColNumber - 1;
                
                bool isTableColumnStart = false;
                int columnRepeat = 1;
                double prevColumnWidth = -1;                

                for (int j=startColNumber;j <= LastColNumber;j++)
                {
                    if(!isTableColumnStart)
                    {
                        xmlWriter.WriteStartElement("table-column");
                        isTableColumnStart = true;
                    }
                    
                    double currentColumnWidth; 
                    
                    if(m_xlsSheetParent.CustomColWidths.ContainsKey(j))
                        currentColumnWidth = m_xlsSheetParent.CustomColWidths[j];                    
                    else
                        currentColumnWidth = XlsDocument.DEFAULT_COLUMN_WIDTH;

                    if (currentColumnWidth == prevColumnWidth)
                    {
                        columnRepeat++;
                    }
                    else if (prevColumnWidth >= 0)
                    {
                        xmlWriter.WriteAttributeString("width", prevColumnWidth.ToString());
                        xmlWriter.WriteAttributeString("repeat", columnRepeat.ToString());
                        xmlWriter.WriteEndElement();
                        columnRepeat = 1;
                        prevColumnWidth = currentColumnWidth;
                        isTableColumnStart = false;
                    }
                    else
                    {
                        prevColumnWidth = currentColumnWidth;
                    }

                    if (j == LastColNumber)
                    {
                        if (!isTableColumnStart)
                        {
                            xmlWriter.WriteStartElement("table-column");
                        }

                        xmlWriter.WriteAttributeString("width", prevColumnWidth.ToString());
                        xmlWriter.WriteAttributeString("repeat", columnRepeat.ToString());
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteStartElement("table-body");

                int minCol = -1;
                int minRow = -1;
                int maxCol = -1;
                for(int j=0;j <= lastProcessedRowIndex;j++)
                {
                    xmlWriter.WriteStartElement("table-row");
                    if(m_rowIdxList[j] != -1)
                    {
                        if(m_xlsSheetParent.CustomRowHeights.ContainsKey(m_rowIdxList[j]))
                            xmlWriter.WriteAttributeString("height",m_xlsSheetParent.CustomRowHeights[m_rowIdxList[j]].ToString());
                        else
                            xmlWriter.WriteAttributeString("height",XlsDocument.DEFAULT_ROW_HEIGHT.ToString());
                    }
                    else
                        xmlWriter.WriteAttributeString("height",XlsDocument.DEFAULT_ROW_HEIGHT.ToString());
                    
                    int maxCellCol =-1;
                    for(int k=startColNumber;k < endColNumber;k++)
                    {
                        if(m_cells.ContainsKey(m_rowIdxList[j]))
                        {
                            if( (m_cells[m_rowIdxList[j]].Count <= k) ||  (m_cells[m_rowIdxList[j]][k] == null) )
                            {
                                XlsCell cell = new XlsCell();
                                cell.RowIndex = (ushort)m_rowIdxList[j];
                                cell.ColumnIndex = (ushort)k;
                                cell.Write(xmlWriter,m_xlsSheetParent, m_xlsDocumentParent);
                            }
                            else
                            {
                                if( (m_cells[m_rowIdxList[j]][k].CellType != CellType.Blank) || (m_cells[m_rowIdxList[j]][k].IsInMergecells))
                                {
                                    if(minRow<0)
                                        minRow = j;
                                    if (minCol < 0)
                                        minCol = k;
                                    else
                                        minCol = System.Math.Min(minCol, k);
                                    maxCellCol = k;
                                }
                                m_cells[m_rowIdxList[j]][k].Write(xmlWriter,m_xlsSheetParent,m_xlsDocumentParent);
                            }
                        }
                    }
                    maxCol = System.Math.Max(maxCol, maxCellCol);

                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();

                if(minRow ==-1 & containsGraphicElement)
                    spreadSheetInfoList.Add(new SpreadSheetInfo(0,0,0,0));
                else
                    spreadSheetInfoList.Add(new SpreadSheetInfo((int)m_xlsSheetParent.GetTableDimension().FirstRow,(int)m_xlsSheetParent.GetTableDimension().LastRow,m_xlsSheetParent.GetTableDimension().FirstCol,m_xlsSheetParent.GetTableDimension().LastCol));

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
        }

        private void ClearProcessedData(int lastProcessedRowIndex)
        {
            for(int i=0;i <= lastProcessedRowIndex;i++)
            {
                if(m_cells.ContainsKey(m_rowIdxList[i])) 
                    m_cells.Remove(m_rowIdxList[i]);
            }
            m_rowIdxList.RemoveRange(0,lastProcessedRowIndex + 1);
        }

        private void SetCellsSpans()
        {
            if(m_xlsSheetParent.Mergecells != null)
            {
                foreach(REF refStruc in m_xlsSheetParent.Mergecells.RefStructureList)
                {
                    for(int row = refStruc.FirstRow;row <= refStruc.LastRow;row++)
                    {
                        for(int col = refStruc.FirstColumn;col <= refStruc.LastColumn;col++)
                        {
                            if( !m_cells.ContainsKey(row) || m_cells[row].Count <= col)
                                break;
                            
                            if (m_cells[row][col] == null)
                            {
                                m_cells[row][col] = new XlsCell();
                            }

                            if (row == refStruc.FirstRow && col == refStruc.FirstColumn)
                            {
                                m_cells[row][col].IsFirstInMergecells = true;
                                m_cells[row][col].RowSpan = refStruc.LastRow - refStruc.FirstRow + 1;
                                m_cells[row][col].ColSpan = refStruc.LastColumn - refStruc.FirstColumn + 1;
                            }
                            else if (row == refStruc.LastRow && col == refStruc.LastColumn)
                            {
                                m_cells[row][col].IsLastInMergecells = true;
                            }
                            
                            m_cells[row][col].IsInMergecells = true;
                            m_cells[row][col].RowIndex = (ushort)row;
                            m_cells[row][col].ColumnIndex = (ushort)col;
                        }
                    }
                }
            }
        }

        public Dictionary<int,List<XlsCell>> Cells
        {
            get
            {
                return m_cells;
            }
        }

        private XlsSheet m_xlsSheetParent;
        private XlsDocument m_xlsDocumentParent;
        private List<int> m_rowIdxList = new List<int>(MaxColumnNumber);
        private Dictionary<int,List<XlsCell>> m_cells = new Dictionary<int, List<XlsCell>>(MaxColumnNumber);        
        private int m_lastProcessedRow = -1;
        private const ushort MaxColumnNumber = 60;
        private const ushort MaxRowNumber = 60;
    }
}
