/*
 * Builds the Open XML properties of one table cell from a row's table property modifiers.
 * CreateTableCellProperties walks the modifiers in order and uses the cell index to pick this
 * cell's entry: merge flags and width from the table definition, width overrides, vertical
 * alignment and shading. It then always appends a cell width. It compares that width with the grid
 * column widths, starting at the grid index, to decide how many columns the cell covers. GridSpan
 * is only meaningful after CreateTableCellProperties has run, and the row parser reads it then to
 * place the next cell.
 */
using System;
using System.Linq;
using RallaRen.Converters.Doc.Constants;
using DW = DocumentFormat.OpenXml.Wordprocessing;
using DO = DocumentFormat.OpenXml;
namespace RallaRen
{
    class TableCellProperties
    {

        /// <summary>
        /// Variable to contain cell index in the grid
        /// </summary>
        private int m_gridIndex;
        /// <summary>
        /// Position of this cell within its row. It selects the entry in the table definition and
        /// the shading array, and it is tested against the itcFirst..itcLim ranges.
        /// </summary>
        private int m_cellIndex;
        /// <summary>
        /// Number of grid columns the cell covers. It stays 0 until CreateTableCellProperties sets
        /// it, and is at least 1 afterwards.
        /// </summary>
        private int m_gridSpan;
        public int GridSpan
        {
            get { return m_gridSpan; }
        }
        /// <summary>
        /// Column grid of the whole table. Its GridColumn widths are parsed as unsigned integers to
        /// work out the span.
        /// </summary>
        private DW.TableGrid m_grid;

        /// <summary>
        /// Variable to contain cell width
        /// </summary>
        private Int16 m_width;
        /// <summary>
        /// Variable to contain cell width type
        /// </summary>
        private CellWidthType m_ftsWidth;
        /// <summary>
        /// This cell's entry from the most recent sprmTDefTable whose cell array was long enough to
        /// contain it.
        /// </summary>
        private TC80 m_tcDef;

        /// <summary>
        /// Only stores the grid, grid index and cell index. Nothing is built until
        /// CreateTableCellProperties is called.
        /// </summary>
        public TableCellProperties(DW.TableGrid tableGrid, int gridIndex, int cellIndex)
        {
            m_gridIndex = gridIndex;
            m_grid = tableGrid;
            m_cellIndex = cellIndex;
        }

        /// <summary>
        /// Fills the width fields from the modifiers, then derives the span from them, so the order
        /// of the two stages matters.
        /// </summary>
        public DW.TableCellProperties CreateTableCellProperties(TablePropertyExceptions tapx)
        {
            //Create the new TableCellProperties object
            DW.TableCellProperties tcProperties = new DW.TableCellProperties();

            //Parse all the property modifiers relevant to TableCellProperties
            for (int i = 0; i < tapx.m_grpprl.Count; i++)
            {
                SinglePropertyModifier sprm = tapx.m_grpprl[i];
                // Modifiers are applied in list order, so a later width modifier for this cell
                // replaces a width taken from an earlier table definition.
                switch (sprm.OpCode)
                {
                    case SinglePropertyModifier.OperationCode.sprmTDefTable:
                        SprmTDefTable tbd = null;
                        try
                        {
                            tbd = new SprmTDefTable(sprm.Arguments);

                            // A definition with fewer cells than this index leaves the merge
                            // flags, width and width type untouched.
                            if (m_cellIndex < tbd.m_rgTc80.Length)
                            {
                                //dump cell properties
                                m_tcDef = tbd.m_rgTc80[m_cellIndex];
                                // fvmMerge continues a vertical merge from the cell above and
                                // fvmRestart starts a new one. Any other flag adds no
                                // VerticalMerge element.
                                if (m_tcDef.vertMerge == VerticalMergeFlag.fvmMerge)//vMerge
                                {

                                    DW.VerticalMerge vMerge = new DW.VerticalMerge();
                                    vMerge.Val = DW.MergedCellValues.Continue;
                                    tcProperties.Append(vMerge);
                                }
                                else if (m_tcDef.vertMerge == VerticalMergeFlag.fvmRestart)//vMerge Restart
                                {
                                    DW.VerticalMerge vMerge = new DW.VerticalMerge();
                                    vMerge.Val = DW.MergedCellValues.Restart;
                                    tcProperties.Append(vMerge);
                                }

                                //read cell width
                                m_width = (Int16)(tbd.m_rgdxaCenter[m_cellIndex + 1] - tbd.m_rgdxaCenter[m_cellIndex]); ;
                                // The width computed just above is the distance between this
                                // cell's left and right boundaries in rgdxaCenter. With boundaries
                                // 0, 1440 and 4320, cell 1 gets 4320 - 1440 = 2880.
                                m_ftsWidth = m_tcDef.ftsWidth;

                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed definition is reported, and the loop carries on with the
                            // next modifier instead of abandoning the cell.
                            ErrorHandler.ReportError(new InvalidParameterException(ex.Message));
                        }
                        break;
                    //table cell paddings
                    case SinglePropertyModifier.OperationCode.sprmTCellPadding:
                        if (sprm.Arguments.Length >= 6)
                        {
                            byte itcFirst = sprm.Arguments[0];
                            byte itcLim = sprm.Arguments[1];
                            byte grfbrc = sprm.Arguments[3];
                            Int16 val = BitConverter.ToInt16(sprm.Arguments, 4);
                        }
                        break;
                    //table cell width
                    case SinglePropertyModifier.OperationCode.sprmTCellWidth:
                        // The arguments are itcFirst, itcLim, a width-type byte and a 16-bit width
                        // at offset 3, so at least five bytes are needed.
                        if (sprm.Arguments.Length >= 5)
                        {
                            byte itcFirst = sprm.Arguments[0];
                            byte itcLim = sprm.Arguments[1];
                            // The range is half-open: itcFirst 1 and itcLim 3 cover cells 1 and 2
                            // but not cell 3.
                            if (m_cellIndex >= itcFirst && m_cellIndex < itcLim)
                            {
                                DW.TableCellWidth tblCellWidth = new DW.TableCellWidth();
                                m_ftsWidth = (CellWidthType)sprm.Arguments[2];
                                m_width = BitConverter.ToInt16(sprm.Arguments, 3);
                            }
                        }
                        break;
                    case SinglePropertyModifier.OperationCode.sprmTVertAlign:
                        if (sprm.Arguments.Length >= 3)
                        {
                            DW.TableCellVerticalAlignment vAlign = new DW.TableCellVerticalAlignment();
                            // The third argument byte is cast straight to the vertical alignment
                            // enum value.
                            vAlign.Val = (DW.TableVerticalAlignmentValues)(int)sprm.Arguments[2];
                            tcProperties.Append(vAlign);
                        }
                        break;
                    //Table cell shading
                    case SinglePropertyModifier.OperationCode.sprmTDefTableShd:
                        {
                            // Entries are 10 bytes when the argument length is a multiple of 10,
                            // and 2 bytes otherwise. For example, 30 bytes gives three 10-byte
                            // entries, and 6 bytes gives three 2-byte entries.
                            int cb = 2;
                            if (sprm.Arguments.Length % 10 == 0)
                                cb = 10;
                            // The cell's entry starts at cellIndex * cb. With cb 10 and cellIndex
                            // 2 it is bytes 20..29. An array too short for that entry adds no
                            // shading.
                            if ((m_cellIndex * cb + cb) <= sprm.Arguments.Length)
                            {
                                byte[] shadeBytes = new byte[cb];
                                Array.Copy(sprm.Arguments, (m_cellIndex * shadeBytes.Length), shadeBytes, 0, shadeBytes.Length);
                                //Extract the Shade parameter
                                ShadingProperty shdCell = new ShadingProperty(shadeBytes);

                                //Create the new DW.Shading object
                                DW.Shading shd = new DW.Shading();

                                //set back color
                                if (shdCell.cvBack != 0)
                                {
                                    // A non-zero cvBack is converted with ColorParser. A zero
                                    // cvBack falls back to the icoBack value written as its
                                    // numeric text.
                                    shd.Fill = ColorParser.GetColor((int)shdCell.cvBack, false);
                                }
                                else
                                {
                                    shd.Fill = shdCell.icoBack.ToString();
                                }

                                //set fore color
                                if (shdCell.cvFore != 0)
                                {
                                    // The foreground colour follows the same rule, using cvFore
                                    // and icoFore.
                                    shd.Color = ColorParser.GetColor((int)shdCell.cvFore, true);
                                }
                                else
                                {
                                    shd.Color = shdCell.icoFore.ToString();
                                }

                                shd.Val = (DW.ShadingPatternValues)shdCell.ipat;

                                // Shading is appended only when at least one attribute ended up
                                // set.
                                if (shd.HasAttributes == true)
                                {
                                    tcProperties.Append(shd);
                                }
                            }
                        }
                        break;

                }
            }
            DW.TableCellWidth cellWidth = new DW.TableCellWidth();

            // The width element is appended even when no modifier set a width. In that case it is
            // 0 with width type 0, which maps to Nil.
            cellWidth.Width = m_width.ToString();
            cellWidth.Type = GetTableCellWithType((int)m_ftsWidth);

            tcProperties.Append(cellWidth);
            //Hande for variable column width
            UInt32[] widthString = new UInt32[m_grid.ChildElements.Count];
            // Copies each grid column width into widthString so that spans can be summed.
            for (int i = 0; i < m_grid.ChildElements.Count; i++)
            {
                DW.GridColumn gridCol = (DW.GridColumn)m_grid.ChildElements[i];
                widthString[i] = UInt32.Parse(gridCol.Width);
            }
            m_gridSpan = 1;
            // Grid columns are added until their sum reaches the cell width. With columns 1000,
            // 1000, 1000, gridIndex 0 and width 2500, the sums are 1000, 2000 and 3000, so the
            // span is 3. A width no larger than its starting column keeps span 1 and writes no
            // GridSpan.
            if (m_gridIndex < widthString.Length && m_width > widthString[m_gridIndex])
            {
                uint totALWidth = widthString[m_gridIndex];
                for (int i = m_gridIndex + 1; i < widthString.Length; i++)
                {
                    m_gridSpan++;
                    totALWidth += widthString[i];
                    if (totALWidth >= m_width)
                    {
                        break;
                    }
                }
                // The span element is written whenever the cell is wider than its starting column,
                // even if the grid runs out and the span stays 1.
                DW.GridSpan gridSpan = new DW.GridSpan();
                gridSpan.Val = m_gridSpan;
                tcProperties.Append(gridSpan);
            }
            return tcProperties;
        }

        /// <summary>
        /// Maps the binary width-type code to the Open XML unit: 0 Nil, 1 Auto, 2 Pct, 3 Dxa. Any
        /// other code falls back to Auto.
        /// </summary>
        public DW.TableWidthUnitValues GetTableCellWithType(int val)
        {
            DW.TableWidthUnitValues widthType;
            switch (val)
            {
                case 0:
                    {
                        widthType = DW.TableWidthUnitValues.Nil;
                    }
                    break;
                case 1:
                    {
                        widthType = DW.TableWidthUnitValues.Auto;
                    }
                    break;
                case 2:
                    {
                        widthType = DW.TableWidthUnitValues.Pct;
                    }
                    break;
                case 3:
                    {
                        widthType = DW.TableWidthUnitValues.Dxa;
                    }
                    break;
                default:
                    {
                        widthType = DW.TableWidthUnitValues.Auto;
                    }
                    break;
            }
            return widthType;

        }
    }
}
