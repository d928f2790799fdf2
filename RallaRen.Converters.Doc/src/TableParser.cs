/*
 * Turns table text in a Word binary document into Open XML Table, TableRow and TableCell elements.
 * ParseTable first scans ahead row by row to build one column grid for the table, then reads table
 * properties at the row-end mark and calls ParseTableRow until the rows stop. Each row locates its
 * cell ends, and ParseTableCell builds the cell's properties, advances the grid index by the
 * cell's span and fills the cell with paragraphs or, at a deeper depth, a recursive ParseTable.
 * The current character position is passed by ref and moved forward by each step. Properties at a
 * position are found by mapping it to a file position through the piece table and looking up the
 * paragraph property exceptions there.
 */
using DO = DocumentFormat.OpenXml;
using DW = DocumentFormat.OpenXml.Wordprocessing;

using System;
using System.Collections.Generic;

namespace RallaRen
{
    class TableParser
    {
        /// <summary>
        /// Supplies the document context (text, piece table, property lookups, streams and styles)
        /// and the paragraph parser used inside cells.
        /// </summary>
        private DocParser m_docParser;
        public TableParser(DocParser docParser)
        {
            m_docParser = docParser;
        }

        /// <summary>
        /// Method to Create Table Columns inside Tables
        /// </summary>
        /// <param name="chPos">Integer value specifying Character position</param>
        /// <param name="nestingLevel">Integer value specifying Nesting Level</param>
        /// <returns>TableCell as DocumentFormat.OpenXml.Wordprocessing.TableGrid</returns>
        private DW.TableGrid CreateTableColumns(int chPos, uint nestingLevel)
        {
            //Create the new DW.TableGrid object
            DW.TableGrid tmpGrid = new DW.TableGrid();
            int rowEndCp = chPos;
            // rowEndFc here is the file position of the table's first character, so the first
            // paragraph examined is the one the table starts in.
            int rowEndFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[rowEndCp];
            // index receives the file position of the first row end, and rowEndCp the position
            // just past it. An rowEndCp of -1 means no row end was found before the text ran out,
            // and an empty grid is returned.
            int index = FindRowEndFc(rowEndCp, out rowEndCp, nestingLevel);
            if (rowEndCp == -1)
                return tmpGrid;

            // LastPapx is saved so that the context can be given back the value it had before the
            // look-ahead.
            ParagraphPropertyExceptions papxTable = m_docParser.Document.DocumentContext.LastPapx;
            List<Int16> widthGrid = new List<Int16>(100);

            ParagraphPropertyExceptions papx = m_docParser.Document.DocumentContext.FindValidPapx(rowEndFc);
            TableInfo tableInfo = new TableInfo(papx);

            // Each pass collects the cell boundaries from one paragraph's sprmTDefTable. It then
            // moves papx to the row end found by the previous search and searches for the next row
            // end, so papx trails the search by one row.
            while (tableInfo.m_fInTable)
            {
                foreach (SinglePropertyModifier prop in papx.m_grpprl)
                {
                    if (prop.OpCode == SinglePropertyModifier.OperationCode.sprmTDefTable)
                    {
                        // The first argument byte is the cell count, followed by count + 1
                        // sixteen-bit boundary positions. These are read while the argument array
                        // still holds them. A boundary shared by several rows is kept once.
                        byte itcMac = prop.Arguments[0];
                        for (int i = 0; i < itcMac + 1 && 1 + (i + 1) * 2 <= prop.Arguments.Length; i++)
                        {
                            Int16 width = BitConverter.ToInt16(prop.Arguments, (1 + i * 2));
                            if (!widthGrid.Contains(width))
                            {
                                widthGrid.Add(width);
                            }
                        }
                    }
                }

                uint nestingLevel1 = tableInfo.m_iTap;
                int startFc = rowEndCp;
                uint nestLevel = nestingLevel;
                ParagraphPropertyExceptions prevPapx = papx;
                papx = m_docParser.Document.DocumentContext.FindValidPapx(index);
                tableInfo = new TableInfo(papx);
                index = FindRowEndFc(rowEndCp, out rowEndCp, nestingLevel);
                if (rowEndCp == -1)
                    break;
                // If the same paragraph properties object comes back and the row end has not
                // moved, another pass would repeat the same work, so the scan stops with a
                // warning.
                if ((object)papx == (object)prevPapx && rowEndCp == startFc && nestingLevel == nestLevel)
                {
                    Logger.Warn("Table is inconsistent and may not appear correctly.");
                    break;
                }
            }

            //Sort the width of the column, Width is always increasing
            widthGrid.Sort();
            // The sorted unique boundaries become columns whose widths are their differences. Rows
            // with boundaries 0,1000,3000 and 0,2000,3000 give 0,1000,2000,3000, which is three
            // columns of 1000. N boundaries give N - 1 columns, so fewer than two give an empty
            // grid.
            for (int i = 0; i < widthGrid.Count - 1; i++)
            {
                DW.GridColumn gridCol = new DW.GridColumn();
                gridCol.Width = ((uint)(widthGrid[i + 1] - widthGrid[i])).ToString();
                tmpGrid.Append(gridCol);
            }
            // Puts back the LastPapx saved before the look-ahead, whatever the lookups in between
            // left there.
            m_docParser.Document.DocumentContext.LastPapx = papxTable;
            return tmpGrid;
        }

        private List<Int16> BuildTableGrid(int initialCp, uint nestingLevel)
        {
            ParagraphPropertyExceptions papxTable = m_docParser.Document.DocumentContext.LastPapx;
            List<Int16> widthGrid = new List<Int16>(100);
            List<Int16> maxGrid = new List<Int16>();

            int startCp = initialCp;
            int startFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[startCp];
            ParagraphPropertyExceptions papx = m_docParser.Document.DocumentContext.FindValidPapx(startFc);
            TableInfo tableInfo = new TableInfo(papx);
            int index = FindRowEndFc(startCp, out startCp, nestingLevel);
            while (tableInfo.m_fInTable)
            {
                foreach (SinglePropertyModifier prop in papx.m_grpprl)
                {
                    if (prop.OpCode == SinglePropertyModifier.OperationCode.sprmTDefTable)
                    {
                        byte itcMac = prop.Arguments[0];
                        for (int i = 0; i < itcMac && 1 + (i + 2) * 2 <= prop.Arguments.Length; i++)
                        {
                            Int16 width = BitConverter.ToInt16(prop.Arguments, (1 + i * 2));
                            if (!widthGrid.Contains(width))
                            {
                                widthGrid.Add(width);
                            }
                            Int16 nextWidth = BitConverter.ToInt16(prop.Arguments, (1 + (i + 1) * 2));
                            if (!widthGrid.Contains(nextWidth))
                            {
                                widthGrid.Add(nextWidth);
                            }
                        }
                    }
                }

                papx = m_docParser.Document.DocumentContext.FindValidPapx(index);
                tableInfo = new TableInfo(papx);
                index = FindRowEndFc(startCp, out startCp, nestingLevel);
            }

            widthGrid.Sort();
            for (int i = 0; i < widthGrid.Count - 1; i++)
            {
                maxGrid.Add((Int16)(widthGrid[i + 1] - widthGrid[i]));
            }
            m_docParser.Document.DocumentContext.LastPapx = papxTable;
            return maxGrid;
        }

        /// <summary>
        /// Finds the mark that ends the row starting at initialCp. It returns that mark's file
        /// position and sets rowEndCp just past it. When the text runs out first, rowEndCp is -1
        /// and the return value is 0.
        /// </summary>
        private int FindRowEndFc(int initialCp, out int rowEndCp, uint nestingLevel)
        {
            int currentPosCp = initialCp;
            int currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[currentPosCp];
            TableInfo charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));

            int totalCp = m_docParser.Document.DocumentContext.Text.Count - 1;

            // For nested tables each step jumps to the next paragraph separator, and only a CR
            // counts as a cell marker. The scan stops just past a CR whose paragraph is flagged as
            // an inner row end at exactly this nesting depth.
            if (nestingLevel > 1)
            {
                while (charInfo.m_fInTable)
                {
                    bool isCellMarker = false;
                    while (currentPosCp <= totalCp)
                    {
                        if (AsciiCode.IsParagraphSeparator(m_docParser.Document.DocumentContext.Text[currentPosCp]))
                        {
                            if (m_docParser.Document.DocumentContext.Text[currentPosCp] == AsciiCode.CR)
                            {
                                isCellMarker = true;
                                break;
                            }
                            else break;
                        }
                        currentPosCp++;
                    }

                    // The text ran out before a matching inner row end was found.
                    if (currentPosCp > totalCp)
                    {
                        rowEndCp = -1;
                        return 0;
                    }

                    currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[currentPosCp];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));

                    if (charInfo.m_sprmPFInnerTtp & isCellMarker && nestingLevel == charInfo.m_iTap)
                    {
                        currentPosCp++;
                        break;
                    }
                    currentPosCp++;
                }
            }
            else
            {
                // When the scan starts on a row-end paragraph, it first steps over one character.
                // Otherwise the loop below would stop at once on the row end it was given.
                if (charInfo.m_fTtp && charInfo.m_fInTable)
                {
                    currentPosCp++;
                    currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[currentPosCp];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));
                }
                // Jumps from one 0x07 mark to the next, looking up each mark's paragraph, until
                // one ends a row or lies outside the table. currentPosFc then holds that mark's
                // file position, and currentPosCp the position after it.
                while (!charInfo.m_fTtp && charInfo.m_fInTable)
                {
                    //Row end's mask is a paragraph marker and a special character 0x0007
                    while (currentPosCp <= totalCp
                    && m_docParser.Document.DocumentContext.Text[currentPosCp] != AsciiCode.BEL)
                    {
                        //Book mark has a 0x0007 char.
                        currentPosCp++;
                    }

                    if (currentPosCp > totalCp)
                    {
                        rowEndCp = -1;
                        return 0;
                    }

                    currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[currentPosCp];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));

                    currentPosCp++;
                }
            }
            rowEndCp = currentPosCp;
            return currentPosFc;
        }

        /// <summary>
        /// Same search as the overload above, but it returns only the file position and reports no
        /// end position. It does not step over a row-end paragraph at initialCp, so in that case it
        /// returns that position at once. In the top-level branch, -1 means no row end before the
        /// end of the text.
        /// </summary>
        private int FindRowEndFc(int initialCp, uint nestingLevel)
        {
            int curPos = initialCp;
            int curFcPos = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[curPos];

            TableInfo charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(curFcPos));
            int totalCp = m_docParser.Document.DocumentContext.Text.Count - 1;

            if (nestingLevel > 1)
            {
                while (charInfo.m_fInTable)
                {
                    bool isCellMarker = false;
                    while (curPos <= totalCp)
                    {
                        if (AsciiCode.IsParagraphSeparator(m_docParser.Document.DocumentContext.Text[curPos]))
                        {
                            if (m_docParser.Document.DocumentContext.Text[curPos] == AsciiCode.CR)
                            {
                                isCellMarker = true;
                                break;
                            }
                            else break;
                        }
                        curPos++;
                    }

                    if (curPos > totalCp)
                        return 0;

                    curFcPos = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[curPos];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(curFcPos));

                    // Stops on the inner row end itself, so curFcPos is that mark's own file
                    // position.
                    if (charInfo.m_sprmPFInnerTtp & isCellMarker && nestingLevel == charInfo.m_iTap)
                    {
                        break;
                    }
                    curPos++;
                }
            }
            else
            {
                while (!charInfo.m_fTtp && charInfo.m_fInTable)
                {
                    //Row end's mask is a paragraph marker and a special character 0x0007
                    while (curPos <= totalCp
                    && m_docParser.Document.DocumentContext.Text[curPos] != AsciiCode.BEL)
                    {
                        //Book mark has a 0x0007 char.
                        curPos++;
                    }

                    if (curPos > totalCp)
                    {
                        return -1;
                    }

                    curFcPos = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[curPos];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(curFcPos));

                    curPos++;
                }
            }

            return curFcPos;
        }

        /// <summary>
        /// Returns the position just past the end of the cell that starts at initialCp. For nested
        /// tables that end is the first paragraph flagged as an inner table cell; otherwise it is
        /// the next 0x07 mark. The top-level scan returns -1 when it runs past the text.
        /// </summary>
        private int FindCellEndCp(int initialCp, uint nestingLevel)
        {
            int currentPosCp = initialCp;
            if (nestingLevel > 1)
            {
                int currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[initialCp];
                TableInfo charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));

                while (!charInfo.m_fInnerTableCell)
                {
                    currentPosCp++;
                    currentPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[currentPosCp];
                    charInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(currentPosFc));
                }
                currentPosCp++;
            }
            else
            {
                int totalCp = m_docParser.Document.DocumentContext.Text.Count - 1;

                while (m_docParser.Document.DocumentContext.Text[currentPosCp] != AsciiCode.BEL)
                {
                    //Book mark has a 0x0007 char.
                    currentPosCp++;
                    if (currentPosCp > totalCp)
                    {
                        return -1;
                    }
                }
                currentPosCp++;
            }

            return currentPosCp;
        }

        //Table
        public DW.Table ParseTable(ref int cp, uint nestingLevel, int ContainerNestingLevel)
        {
            Logger.Debug("Parsing Table Element");
            DW.Table table = new DW.Table();
            int posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
            // The table flags at the start position are also the first test of the row loop below.
            TableInfo tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
            //First create columns for the table. Columns cannot be always drawn according to Cell boundries
            DW.TableGrid columns = CreateTableColumns(cp, nestingLevel);

            //Second, find end of row, construct GrpSprm that defines row attributes
            int posRowEndFc = FindRowEndFc(cp, nestingLevel);
            // Without a row end there is nothing to build, and null is returned before any row is
            // read.
            if (posRowEndFc == -1)
                return null;
            TablePropertyExceptions tableprop = null;

            //If DataStream is not null then the DOC file is of TOP FILE TYPE = WORD8 
            if (m_docParser.Document.DocumentContext.DataStream != null)
            {
                tableprop = new TablePropertyExceptions(m_docParser.Document.DocumentContext.FindValidPapx(posRowEndFc), m_docParser.Document.DocumentContext.DataStream);
            }
            else
            {
                tableprop = new TablePropertyExceptions(m_docParser.Document.DocumentContext.FindValidPapx(posRowEndFc), m_docParser.Document.DocumentContext.TableStream);
            }


            //Create the tableProperties
            DW.TableProperties tblProperties = tableprop.CreateTableProperties(m_docParser.Document.Styles);

            //Add the TableProperties and Grid to the Table Element
            table.Append(tblProperties);
            // Properties are appended before the grid, and rows come after both, which is the
            // element order Open XML uses inside a table.
            table.Append(columns);

            //Parse all the table rows in to buffer
            if (nestingLevel > 1)
            {
                // A nested table takes rows while the depth at cp equals its own depth. A
                // shallower depth means the enclosing cell's content continues.
                while (tableInfo.m_iTap == nestingLevel)
                {
                    DW.TableRow ftsRow = ParseTableRow(ref cp, columns, nestingLevel);
                    table.Append(ftsRow);
                    posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                    tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
                }
            }
            else
            {
                //Start parsing different rows
                while (tableInfo.m_fInTable)
                {
                    // A top-level table takes rows as long as cp is still inside a table. A row
                    // with no cells comes back null and is skipped.
                    DW.TableRow row = ParseTableRow(ref cp, columns, nestingLevel);
                    //Append Row to the table
                    if (row != null)
                        table.Append(row);
                    posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                    tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
                }
            }
            return table;
        }

        /// <summary>
        /// Method to Parse DOC Table Rows
        /// </summary>
        /// <param name="cp">Cp position</param>
        /// <param name="grid">DW.TableGrid</param>
        /// <param name="nestingLevel">Integer value specifying Nesting Level</param>
        /// <returns></returns>
        private DW.TableRow ParseTableRow(ref int cp, DW.TableGrid grid, uint nestingLevel)
        {
            Logger.Debug("Parsing TableRow Element");
            int posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
            TableInfo tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
            DW.TableRow row = new DW.TableRow();

            // Row properties are read from the paragraph of the row-end mark, just as ParseTable
            // reads table properties.
            int posRowEndFc = FindRowEndFc(cp, nestingLevel);
            ParagraphPropertyExceptions rowPapx = m_docParser.Document.DocumentContext.FindValidPapx(posRowEndFc);
            TablePropertyExceptions tableprop = null;

            //If DataStream is not null then the DOC file is of TOP FILE TYPE = WORD8 
            if (m_docParser.Document.DocumentContext.DataStream != null)
            {
                tableprop = new TablePropertyExceptions(rowPapx, m_docParser.Document.DocumentContext.DataStream);
            }
            else
            {
                tableprop = new TablePropertyExceptions(rowPapx, m_docParser.Document.DocumentContext.TableStream);
            }

            List<CharacterPropertyExceptions> chpx = m_docParser.Document.DocumentContext.GetCharacterPropertyExceptions(posRowEndFc, posRowEndFc + 1);

            if (tableprop != null)
            {
                DW.TableRowProperties rowProperties = tableprop.CreateTableRowProperties();
                row.Append(rowProperties);
            }

            // gridIndex is shared with ParseTableCell by ref and advanced by each cell's span.
            // cellIndex counts cells and picks each cell's entry in the row's definitions.
            int gridIndex = 0, cellIndex = 0;
            List<DW.TableCell> cellBuffer = new List<DW.TableCell>(100);

            if (nestingLevel > 1)
            {
                while (tableInfo.m_fInTable)
                {
                    // The nested row ends on a paragraph separator flagged as an inner row end,
                    // with cp still on that mark.
                    if (AsciiCode.IsParagraphSeparator(m_docParser.Document.DocumentContext.Text[cp]))
                    {
                        if (tableInfo.m_fInnerTtp)
                        {
                            break;
                        }
                    }

                    // Nested cells end at the first paragraph flagged as an inner table cell.
                    int cellEndCp = FindCellEndCp(cp, nestingLevel);
                    cellBuffer.Add(ParseTableCell(ref cp, cellEndCp, tableprop, grid, ref gridIndex, cellIndex, nestingLevel));
                    cellIndex++;
                    posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                    tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
                }
            }
            else
            {
                // A top-level row ends at a 0x07 mark whose paragraph ends a row, or when cp
                // leaves the table. A cell with no closing mark before the text ends also stops
                // the row.
                while (!(m_docParser.Document.DocumentContext.Text[cp] == AsciiCode.BEL && tableInfo.m_fTtp) && tableInfo.m_fInTable)
                {
                    int cellEndCp = FindCellEndCp(cp, nestingLevel);

                    if (cellEndCp == -1)
                    {
                        break;
                    }
                    cellBuffer.Add(ParseTableCell(ref cp, cellEndCp, tableprop, grid, ref gridIndex, cellIndex, nestingLevel));
                    cellIndex++;
                    posFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                    tableInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(posFc));
                }
            }
            // Steps over the row-end mark so that cp starts the next row or whatever follows the
            // table.
            cp++;
            // cp has already moved past the row end, so the caller continues correctly even when
            // no row element is produced.
            if (cellBuffer.Count == 0)
            {
                //Cannot have zero cells in a row
                return null;
            }
            foreach (DW.TableCell tblCell in cellBuffer)
                row.Append(tblCell);
            return row;
        }

        /// <summary>
        /// Method to Parse DOC Table Cells
        /// </summary>
        /// <param name="cp">Cp position</param>
        /// <param name="cpCellEnd">EndCheckPoint for the Cell</param>
        /// <param name="tapx">TablePropertyExceptions</param>
        /// <param name="grid">TableGrid</param>
        /// <param name="gridIndex">Grid Index</param>
        /// <param name="cellIndex">Cell Index</param>
        /// <param name="nestingLevel">NestingLevel</param>
        /// <returns>TableCell object</returns>
        private DW.TableCell ParseTableCell(ref int cp, int cpCellEnd, TablePropertyExceptions tapx, DW.TableGrid grid, ref int gridIndex, int cellIndex, uint nestingLevel)
        {
            Logger.Debug("Parsing TableCell Element");
            DW.TableCell tblCell = new DW.TableCell();
            // The cell starts at the grid index it was given, which then advances by GridSpan.
            // Cells spanning 1 and 3 columns start at 0 and 1 and leave gridIndex at 4.
            TableCellProperties cellPropObject = new TableCellProperties(grid, gridIndex, cellIndex);
            if (tapx != null)
            {
                DW.TableCellProperties tblCellProp = cellPropObject.CreateTableCellProperties(tapx);
                tblCell.Append(tblCellProp);
            }
            gridIndex = gridIndex + cellPropObject.GridSpan;
            // Content is consumed up to the cell end. A paragraph deeper than this table starts a
            // nested table, parsed recursively at that depth; everything else is parsed as a
            // paragraph. The loop relies on each call moving cp forward through its ref argument.
            while (cp < cpCellEnd)
            {
                int cellPosFc = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                TableInfo tInfo = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(cellPosFc));

                if (tInfo.m_iTap > nestingLevel)
                {
                    tblCell.Append(ParseTable(ref cp, tInfo.m_iTap, (int)nestingLevel));
                }
                else
                {
                    m_docParser.ParseParagraph(tblCell, ref cp);
                }
            }
            return tblCell;
        }
    }
}
