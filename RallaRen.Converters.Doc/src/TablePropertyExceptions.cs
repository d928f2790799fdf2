/*
 * Converts binary table property modifiers into Open XML table and row property elements. The
 * constructors fill the inherited m_grpprl list in one of two ways: the base class parses raw
 * bytes, or table-type modifiers are picked out of a paragraph's list, including those stored out
 * of line in a data stream. CreateTableProperties folds that list into a TableProperties element
 * with justification, style and borders. CreateTableRowProperties turns the same list into
 * row-level settings such as the header flag, widths, height, no-split and div id. Both methods
 * only read m_grpprl, so after construction either may be called any number of times and in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SPRMs = RallaRen.SinglePropertyModifier;
using RallaRen.OfficeBinaryRecords;
using RallaRen.CFF;

using DocumentFormat.OpenXml;
using WdOpenXml = DocumentFormat.OpenXml.Wordprocessing;



namespace RallaRen
{    
    /// <summary>
    /// Keeps table-type modifiers in the inherited m_grpprl in the order they were found. That
    /// order matters: in table properties a later modifier overwrites an earlier one, but in row
    /// properties it is appended as an extra element.
    /// </summary>
    class TablePropertyExceptions: PropertyExceptions
    {
        public TablePropertyExceptions() : base() { }                
        /// <summary>
        /// Parsing the bytes into m_grpprl is left entirely to the base constructor.
        /// </summary>
        public TablePropertyExceptions(Byte[] bytes) : base(bytes) { }
        /// <summary>
        /// Builds the list from a paragraph's modifiers rather than raw bytes; the data stream is
        /// read only when a modifier points to table properties stored outside the paragraph.
        /// </summary>
        public TablePropertyExceptions(ParagraphPropertyExceptions papx, InternalFileStream dataStream) 
        {
            // The 100 is only an initial capacity; the list grows if more modifiers are found.
            this.m_grpprl = new List<SinglePropertyModifier>(100);

            InternalFileReader reader = new InternalFileReader(dataStream);
            foreach (SinglePropertyModifier sprm in papx.m_grpprl)
            {
                // Table-type modifiers inside the paragraph list are copied as they are and keep
                // their position relative to the others.
                if (sprm.Type == SinglePropertyModifier.SprmType.TAP)
                {
                    this.m_grpprl.Add(sprm);
                }
                else if (sprm.OpCode == SPRMs.OperationCode.sprmPTableProps)
                {
                    // The argument holds a 32-bit offset into the data stream. A 16-bit byte count
                    // is read at that offset, and then that many bytes are read and parsed as a
                    // nested modifier list; for example, a count of 12 yields a 12-byte list.
                    UInt32 fc = BitConverter.ToUInt32(sprm.Arguments, 0);
                    UInt16 count = BitConverter.ToUInt16(reader.ReadBytes(fc, 2), 0);
                    PropertyExceptions tableProperties = new PropertyExceptions(reader.ReadBytes(count));
                    // Only table-type entries of the nested list are kept; entries of any other
                    // type are dropped without notice.
                    foreach (SinglePropertyModifier tsprm in tableProperties.m_grpprl)
                    {
                        if (tsprm.Type == SinglePropertyModifier.SprmType.TAP)
                        {
                            this.m_grpprl.Add(tsprm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds table-level properties in one pass over m_grpprl; the styles argument is used
        /// only to turn a style index into a style id.
        /// </summary>
        public WdOpenXml.TableProperties CreateTableProperties(StyleSheet styles)
        {
            WdOpenXml.TableProperties tbpr = new WdOpenXml.TableProperties();
            
            // first set properties
            BorderCode topBorder = null;
            // Each border stays null until a border modifier sets it. Both border opcodes write
            // the same six slots, so whichever comes last in the list wins.
            BorderCode leftBorder = null;
            BorderCode bottomBorder = null;
            BorderCode rightBorder = null;
            BorderCode vertBorder = null;
            BorderCode horzBorder = null;
            
            foreach (SinglePropertyModifier sprm in this.m_grpprl)
            {
                switch (sprm.OpCode)
                {
                    // Both justification opcodes map to the same element, and because the property
                    // is assigned rather than appended, a later one replaces an earlier one.
                    case SPRMs.OperationCode.sprmTJc:
                    case SPRMs.OperationCode.sprmTJcRow:
                        WdOpenXml.TableJustification tableJustification = new WdOpenXml.TableJustification();
                        // The first argument byte is cast straight to the alignment enum, so the
                        // byte values are taken to line up with the enum's values.
                        tableJustification.Val = (WdOpenXml.TableRowAlignmentValues) sprm.Arguments[0];
                        tbpr.TableJustification = tableJustification;
                        break;

                    case SPRMs.OperationCode.sprmTWidthIndent:
                        short tableIndent = BitConverter.ToInt16(sprm.Arguments, 1);
                        break;

                    case SPRMs.OperationCode.sprmTIstd:
                    case SPRMs.OperationCode.sprmTIstdPermute:
                        WdOpenXml.TableStyle tableStyle = new WdOpenXml.TableStyle();
                        string styleName = String.Empty;
                        // The style index is the first 16 bits of the argument and is looked up
                        // only when it is below the number of styles in the sheet.
                        if (BitConverter.ToInt16(sprm.Arguments, 0) < styles.m_styles.Count)
                        {
                            styleName = StyleSheetDescription.MakeStyleId(styles.m_styles[BitConverter.ToInt16(sprm.Arguments, 0)]);
                        }
                        
                        // A table whose style id comes out as TableNormal gets no TableStyle
                        // element.
                        if (styleName != "TableNormal")
                        {
                            tableStyle.Val = styleName;
                            tbpr.TableStyle = tableStyle;
                        }                         
                        break;

                    // This older form packs six 4-byte border codes into 24 bytes, in the order
                    // top, left, bottom, right, inside horizontal, inside vertical; for example,
                    // bytes 12 to 15 become the right border.
                    case SPRMs.OperationCode.sprmTTableBorders80:
                        byte[] bytes = new byte[4];
                        Array.Copy(sprm.Arguments, 0, bytes, 0, 4);
                        topBorder = new BorderCode(bytes);
                        Array.Copy(sprm.Arguments, 4, bytes, 0, 4);
                        leftBorder = new BorderCode(bytes);
                        Array.Copy(sprm.Arguments, 8, bytes, 0, 4);
                        bottomBorder = new BorderCode(bytes);
                        Array.Copy(sprm.Arguments, 12, bytes, 0, 4);
                        rightBorder = new BorderCode(bytes);
                        Array.Copy(sprm.Arguments, 16, bytes, 0, 4);
                        horzBorder = new BorderCode(bytes);
                        Array.Copy(sprm.Arguments, 20, bytes, 0, 4);
                        vertBorder = new BorderCode(bytes);
                        
                        break;                    

                    // The newer form uses 8-byte border codes in the same order, 48 bytes in all;
                    // for example, bytes 32 to 39 give the inside horizontal border.
                    case SPRMs.OperationCode.sprmTTableBorders:
                        byte[] toolBytes = new byte[8];
                        Array.Copy(sprm.Arguments, 0, toolBytes, 0, 8);
                        topBorder = new BorderCode(toolBytes);
                        Array.Copy(sprm.Arguments, 8, toolBytes, 0, 8);
                        leftBorder = new BorderCode(toolBytes);
                        Array.Copy(sprm.Arguments, 16, toolBytes, 0, 8);
                        bottomBorder = new BorderCode(toolBytes);
                        Array.Copy(sprm.Arguments, 24, toolBytes, 0, 8);
                        rightBorder = new BorderCode(toolBytes);
                        Array.Copy(sprm.Arguments, 32, toolBytes, 0, 8);
                        horzBorder = new BorderCode(toolBytes);
                        Array.Copy(sprm.Arguments, 40, toolBytes, 0, 8);
                        vertBorder = new BorderCode(toolBytes);
                       break;
                }
            }
            
            // then collect to tableborders and do the insertion
            WdOpenXml.TableBorders tableBorders = new WdOpenXml.TableBorders();
            
            // Each border that is present becomes an element whose size is the line width taken
            // unchanged from the border code. The colour is set only when the parser yields a
            // non-empty hex code; otherwise the attribute is left off.
            if (topBorder != null)
            {
                uint borderWidth = topBorder.dptLineWidth;
                // The colour value is read with red in the first byte.
                string hexCode = (new ColorParser(topBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.TopBorder topElement = new WdOpenXml.TopBorder();
                topElement.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    topElement.Color = hexCode;
                }

                tableBorders.TopBorder = topElement;
            }

            if (leftBorder != null)
            {
                uint borderWidth = leftBorder.dptLineWidth;
                string hexCode = (new ColorParser(leftBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.LeftBorder element = new WdOpenXml.LeftBorder();
                element.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    element.Color = hexCode;
                }

                tableBorders.LeftBorder = element;
            }

            if (bottomBorder != null)
            {
                uint borderWidth = bottomBorder.dptLineWidth;
                string hexCode = (new ColorParser(bottomBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.BottomBorder element = new WdOpenXml.BottomBorder();
                element.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    element.Color = hexCode;
                }

                tableBorders.BottomBorder = element;
            }

            if (rightBorder != null)
            {
                uint borderWidth = rightBorder.dptLineWidth;
                string hexCode = (new ColorParser(rightBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.RightBorder element = new WdOpenXml.RightBorder();
                element.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    element.Color = hexCode;
                }

                tableBorders.RightBorder = element;
            }

            
            // The inside horizontal and vertical borders follow the same rule as the four outer
            // ones.
            if (horzBorder != null)
            {
                uint borderWidth = horzBorder.dptLineWidth;
                string hexCode = (new ColorParser(horzBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.InsideHorizontalBorder element = new WdOpenXml.InsideHorizontalBorder();
                element.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    element.Color = hexCode;
                }

                tableBorders.InsideHorizontalBorder = element;
            }

            if (vertBorder != null)
            {
                uint borderWidth = vertBorder.dptLineWidth;
                string hexCode = (new ColorParser(vertBorder.cv, ColorParser.ByteOrder.RedFirst)).SixDigitHexCode;

                WdOpenXml.InsideVerticalBorder element = new WdOpenXml.InsideVerticalBorder();
                element.Size = borderWidth;
                if (!String.IsNullOrEmpty(hexCode))
                {
                    element.Color = hexCode;
                }
                
                tableBorders.InsideVerticalBorder = element;
            }

            // An empty borders element is not attached, so a table without border modifiers
            // carries no TableBorders.
            if (tableBorders.ChildElements.Count > 0)
            {
                tbpr.TableBorders = tableBorders;
            }

            return tbpr;
        }

        /// <summary>
        /// Builds row-level properties from the same list. Unlike table properties, each matching
        /// modifier appends a new child, so a repeated opcode gives repeated elements.
        /// </summary>
        public WdOpenXml.TableRowProperties CreateTableRowProperties()
        {
            WdOpenXml.TableRowProperties trpr = new WdOpenXml.TableRowProperties();
            
            foreach (SinglePropertyModifier sprm in this.m_grpprl)
            {
                switch (sprm.OpCode)
                {
                    case SPRMs.OperationCode.sprmTTableHeader:
                        WdOpenXml.TableHeader tableHeader = new WdOpenXml.TableHeader();
                        // Any non-zero first byte turns the flag on, and zero turns it off.
                        tableHeader.Val = sprm.Arguments[0] != 0 ? WdOpenXml.OnOffOnlyValues.On : WdOpenXml.OnOffOnlyValues.Off;
                        trpr.Append(tableHeader);
                        break;
                    
                    case SPRMs.OperationCode.sprmTWidthAfter:
                        WdOpenXml.WidthAfterTableRow widthAfter = new WdOpenXml.WidthAfterTableRow();
                        // The width is a signed 16-bit value at argument offset 1, with byte 0
                        // skipped, and is written in twentieths of a point (Dxa).
                        widthAfter.Width = BitConverter.ToInt16(sprm.Arguments, 1).ToString();
                        widthAfter.Type = WdOpenXml.TableWidthUnitValues.Dxa;
                        trpr.Append(widthAfter);                        
                        break;

                    case SPRMs.OperationCode.sprmTWidthBefore:
                        WdOpenXml.WidthBeforeTableRow widthBefore = new WdOpenXml.WidthBeforeTableRow();

                        // A zero width before the row is left out entirely rather than written as
                        // 0.
                        if (BitConverter.ToInt16(sprm.Arguments, 1) != 0)
                        {
                            widthBefore.Width = BitConverter.ToInt16(sprm.Arguments, 1).ToString();
                            widthBefore.Type = WdOpenXml.TableWidthUnitValues.Dxa;
                            trpr.Append(widthBefore);						
                        }
						
						break;

                    case SPRMs.OperationCode.sprmTDyaRowHeight:
                        WdOpenXml.TableRowHeight rowHeight = new WdOpenXml.TableRowHeight();

                        // use positive row height to display height that is at least as specified
                        // otherwise use -dyaRowHeight for an exact height

                        short dyaRowHeight = BitConverter.ToInt16(sprm.Arguments, 0);
                        // A positive value gives an at-least height, while zero or a negative
                        // value gives an exact height with the sign removed; for example, -360
                        // becomes Exact 360 and 0 becomes Exact 0.
                        if (dyaRowHeight > 0)
                        {
                            rowHeight.HeightType = WdOpenXml.HeightRuleValues.AtLeast;
                        }
                        else
                        {
                            rowHeight.HeightType = WdOpenXml.HeightRuleValues.Exact;
                            dyaRowHeight = (short)(dyaRowHeight * -1);
                        }
                        rowHeight.Val = (UInt32) dyaRowHeight;
                        trpr.Append(rowHeight);
                        break;

                    case SPRMs.OperationCode.sprmTFCantSplit:
                    case SPRMs.OperationCode.sprmTFCantSplit90:
                        WdOpenXml.CantSplit cantSplit = new WdOpenXml.CantSplit();
                        // Both no-split opcodes share this mapping, where a non-zero first byte
                        // means on.
                        cantSplit.Val = sprm.Arguments[0] != 0 ? WdOpenXml.OnOffOnlyValues.On : WdOpenXml.OnOffOnlyValues.Off;
                        trpr.Append(cantSplit);
                        break;

                   case SPRMs.OperationCode.sprmTIpgp:
                        WdOpenXml.DivId divId = new WdOpenXml.DivId();
                        // The 32-bit value at argument offset 0 is written as decimal text; for
                        // example, 5 becomes "5".
                        divId.Val = BitConverter.ToInt32(sprm.Arguments, 0).ToString();
                        trpr.Append(divId);
                        break;

                   // The table definition modifier and all other opcodes add nothing to row
                   // properties.
                   case SPRMs.OperationCode.sprmTDefTable:
                   default:
                        break;
                }
            }

            // When nothing matched, an empty properties element is returned, so the caller gets a
            // non-null element either way.
            return trpr;
        }

    }
}
