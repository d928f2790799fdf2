/*
 * Converts one spreadsheet cell from an Open XML worksheet into a "table-cell" element, written
 * through an XmlWriter with padding, merge spans, borders, fill, alignment, wrapping, font runs,
 * hyperlinks and a bookmark. Convert must run before Write. It fetches the shared resources,
 * builds the sheet-qualified cell name and works out merge-group membership, and Write and its
 * helpers read all of these. Write skips invalid cells and merged cells that are not first in
 * their group. It then calls ConvertBorder, ConvertFill and ConvertValue in that order, and
 * ConvertValue calls ConvertFont and ConvertHyperlink for each text line it emits. Style lookups
 * go from the cell's style index into the workbook's cell format list, and that index is
 * bounds-checked first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;

namespace RallaRen
{
    /// <summary>
    /// Turns one Cell element into a table-cell element. State is filled in by Convert and consumed
    /// by Write, so one instance handles one cell.
    /// </summary>
    internal class CellConverter : XlsXObjectConverter
    {
        #region Private Members

        private Cell m_cell;

        /// <summary>
        /// the cell name tells which sheet the cell belongs to,e.g. sheet1!A1
        /// </summary>
        private string m_cellName = string.Empty;

        /// <summary>
        /// Set by IsInMergeGroup during Convert. Both stay false when the cell has no reference.
        /// </summary>
        private bool m_isInMergeGroup;
        private bool m_isFirstInMergeGroup;
        /// <summary>
        /// An all-zero rectangle means "no merge group". ConvertBorder only looks for the group's
        /// last cell when X, Y, Width and Height are all nonzero.
        /// </summary>
        private Rectangle m_mergeGroup = new Rectangle(0, 0, 0, 0);

        /// <summary>
        /// Stays null until Convert runs. Write and every helper dereference it, so Write must not
        /// run before Convert on a valid cell.
        /// </summary>
        private XlsXResources m_resources;

        #endregion Private Members

        /// <summary>
        /// Constructor that takes in an <code>OpenXmlElement</code>
        /// </summary>
        /// <param name="element">element from which to create cell converter</param>
        public CellConverter(OpenXmlElement element)
            : base(element)
        {
            // A non-cell element leaves m_cell null and m_valid false, which makes Convert and
            // Write return at once.
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Cell)
            {
                m_valid = false;
                return;
            }

            m_cell = (Cell)element;
        }

        #region Public Methods

        /// <summary>
        /// Only meaningful after Convert, because the flag is set there.
        /// </summary>
        public bool IsCellInMergeGroup
        {
            get { return m_isInMergeGroup; }
        }

        #region Converter Overriden Methods

        /// <summary>
        /// Concrete method to convert a cell
        /// </summary>
        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            m_resources = GetResources();

            WorksheetConverter worksheetConverter = GetParent<WorksheetConverter>();
            if (worksheetConverter != null)
            {
                string sheetName = worksheetConverter.SheetName;
                // A reference carrying the "C|" prefix is stripped for the cell name and then
                // cleared. TrimStart with the characters 'C' and '|' removes any leading run of
                // them, so "C|A1" gives "A1". Clearing the reference also skips merge detection
                // below and leaves only the sheet id and "!" in GetCompleteCellName.
                if (m_cell.CellReference != null && m_cell.CellReference.Value.StartsWith("C|"))
                {
                    m_cellName = sheetName + "!" + m_cell.CellReference.Value.TrimStart("C|".ToCharArray());
                    m_cell.CellReference = null;
                }
                else
                {
                    // For sheet "Sheet1" and reference "B2" the name is "Sheet1!B2". Without a
                    // parent worksheet converter, m_cellName stays empty.
                    m_cellName = sheetName + "!" + m_cell.CellReference;
                }
            }
            if (m_cell.CellReference != null)
            {
                // Fills the rectangle and both merge flags through ref parameters. Without a
                // reference these keep their defaults.
                XlsXUtil.IsInMergeGroup(m_resources.WorksheetResources, m_cell, ref m_mergeGroup, ref m_isInMergeGroup,
                                        ref m_isFirstInMergeGroup);
            }
        }

        /// <summary>
        /// Concrete method to write a cell
        /// </summary>
        /// <param name="xmlWriter">writer to where the cell needs to be converter</param>
        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Covered cells of a merge group emit nothing; the first cell's columnspan and rowspan
            // stand in for them.
            if (m_isInMergeGroup && !m_isFirstInMergeGroup)
            {
                return;
            }

            xmlWriter.WriteStartElement("table-cell");

            // Padding is given as four comma-separated numbers. The second form drops the last one
            // to 0, and it is chosen for right-aligned cells and for cells whose value is not a
            // shared string.
            string paddingString = "0,2,0,2";
            string paddingStringAlign = "0,2,0,0";
            CellFormat cf = null;

            // An absent or out-of-range style index leaves cf null, and the alignment-based
            // padding choice is then skipped.
            if (m_cell.StyleIndex != null && m_cell.StyleIndex.Value < m_resources.WorkbookResources.CellFormatList.Count)
            {
                cf = m_resources.WorkbookResources.CellFormatList[(int)m_cell.StyleIndex.Value];
            }

            if (cf != null)
            {
                if (cf.ApplyAlignment != null && cf.ApplyAlignment.HasValue
                    && cf.ApplyAlignment.Value == true && cf.Alignment != null && cf.Alignment.Horizontal != null
                    && cf.Alignment.Horizontal.HasValue && cf.Alignment.Horizontal.Value == HorizontalAlignmentValues.Right)
                {
                    paddingString = paddingStringAlign;
                }
            }
            // Any stored value that is not a shared-string index, such as a number, uses the
            // zero-right-padding form regardless of alignment.
            if (m_cell.CellValue != null)
            {
                if (m_cell.DataType == null || m_cell.DataType != CellValues.SharedString)
                {
                    paddingString = paddingStringAlign;
                }
            }

            xmlWriter.WriteAttributeString("padding", paddingString);

            // Spans come from the rectangle filled in Convert. A dimension of 1 writes no
            // attribute, so a group one row high and three columns wide gets only columnspan="3".
            if (m_isInMergeGroup && m_isFirstInMergeGroup)
            {
                if (m_mergeGroup.Width > 1)
                {
                    xmlWriter.WriteAttributeString("columnspan", m_mergeGroup.Width.ToString());
                }
                if (m_mergeGroup.Height > 1)
                {
                    xmlWriter.WriteAttributeString("rowspan", m_mergeGroup.Height.ToString());
                }
            }
            // ConvertValue writes the align and wrap attributes on table-cell before it opens its
            // first child element. It therefore has to follow the other attribute writers, because
            // an XmlWriter only accepts attributes before child content.
            ConvertBorder(xmlWriter);

            // Converting the fill
            ConvertFill(xmlWriter);

            // Converting the cell value
            ConvertValue(xmlWriter);

            // The bookmark is written after the cell content, as the last child, when some
            // hyperlink targets this cell's sheet-qualified name.
            if (IsBookmarkCell())
            {
                xmlWriter.WriteStartElement("bookmark");
                xmlWriter.WriteAttributeString("name", m_cellName);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Converting _Cell Borders into table-cell properties.
        /// </summary>
        /// <param name="xmlWriter">writer to where the borders needs to be converter</param>
        private void ConvertBorder(XmlWriter xmlWriter)
        {
            // For a merged group, left and top edges come from this first cell's border. Right and
            // bottom edges come from the border of the group's last cell, so the outer edges of
            // the merged area render.
            if (m_cell.StyleIndex != null && m_cell.StyleIndex.Value < m_resources.WorkbookResources.CellFormatList.Count)
            {
                CellFormat cf = m_resources.WorkbookResources.CellFormatList[(int)m_cell.StyleIndex.Value];
                CellFormat cfTransparent = null;

                // Any zero component is treated as no merge group, and the border then comes only
                // from this cell's own format.
                if (m_mergeGroup.X != 0 && m_mergeGroup.Y != 0 && m_mergeGroup.Width != 0 && m_mergeGroup.Height != 0)
                {
                    string lastCellId = XlsXUtil.GetLastCellIdFromMergeGroup(m_mergeGroup);

                    Rectangle lastCellMergeGroup = IWorksheetResources.ParseCellRange(lastCellId);
                    int lastRow = lastCellMergeGroup.Y;

                    // The last cell is located by scanning the sheet's rows for its row index and
                    // then matching its reference string exactly.
                    SheetData sheetData = (SheetData)(XlsXUtil.GetParentByType(typeof(SheetData), m_cell));

                    IEnumerable<OpenXmlElement> rows = sheetData.Elements<Row>();

                    foreach (Row row in rows)
                    {
                        if (row.RowIndex == lastRow)
                        {
                            IEnumerable<OpenXmlElement> rowCells = row.Elements<Cell>();
                            foreach (Cell rowCell in rowCells)
                            {
                                if (rowCell.CellReference.Value.Equals(lastCellId))
                                {
                                    if(rowCell.StyleIndex != null && rowCell.StyleIndex < m_resources.WorkbookResources.CellFormatList.Count)
                                    {
                                        cfTransparent = m_resources.WorkbookResources.CellFormatList[(int)rowCell.StyleIndex.Value];
                                        break;
                                    }

                                }
                            }
                            // Scanning stops at the first row whose index matches, whether or not
                            // the cell was found in it. cfTransparent then stays null and this
                            // cell's own right and bottom edges are used.
                            break;
                        }
                    }
                }

                Border bdr = null;
                Border bdrTransparent = null;
                if (cf.BorderId != null)
                {
                    bdr = m_resources.WorkbookResources.BorderList[(int)cf.BorderId.Value];
                }
                if (cfTransparent != null && cfTransparent.BorderId != null)
                {
                    bdrTransparent = m_resources.WorkbookResources.BorderList[(int)cfTransparent.BorderId.Value];
                }

                // Nothing is written when neither this cell's format nor the last cell's format
                // names a border id.
                if (bdr == null && bdrTransparent == null )
                {
                    return;
                }

                // Left and top come only from this cell's border, so they are null when it has
                // none, while right and bottom may still come from the last cell.
                LeftBorder lb = bdr != null ? bdr.LeftBorder : null;
                TopBorder tb = bdr != null ? bdr.TopBorder : null;
                // Right and bottom fall back to this cell's own border when the last merged cell
                // supplied no border.
                RightBorder rb = bdrTransparent != null ? bdrTransparent.RightBorder : bdr.RightBorder;
                BottomBorder buttomBorder = bdrTransparent != null ? bdrTransparent.BottomBorder : bdr.BottomBorder;

                BorderConverter.Convert(m_resources, lb, xmlWriter);
                BorderConverter.Convert(m_resources, tb, xmlWriter);
                BorderConverter.Convert(m_resources, rb, xmlWriter);
                BorderConverter.Convert(m_resources, buttomBorder, xmlWriter);
            }
        }

        /// <summary>
        /// Converting _Cell Fill into table-cell properties.
        /// </summary>
        /// <param name="xmlWriter">writer to where the fill needs to be converter</param>
        private void ConvertFill(XmlWriter xmlWriter)
        {
            if (m_cell.StyleIndex != null && m_cell.StyleIndex.Value < m_resources.WorkbookResources.CellFormatList.Count)
            {
                CellFormat cf = m_resources.WorkbookResources.CellFormatList[(int)m_cell.StyleIndex.Value];
                // A fill is written only when the format explicitly sets ApplyFill to true; a
                // missing or false flag leaves the cell unfilled.
                if (cf.ApplyFill == null || !cf.ApplyFill.Value)
                {
                    return;
                }
                Fill fill = m_resources.WorkbookResources.FillList[(int)cf.FillId.Value];
                FillConverter.Convert(m_resources, fill, xmlWriter);
            }
        }

        /// <summary>
        /// Converting _Cell Font into table-cell properties.
        /// </summary>
        /// <param name="xmlWriter">writer to where the fill needs to be converter</param>
        private void ConvertFont(XmlWriter xmlWriter)
        {
            // Writes the font of the cell format as attributes on the current text element.
            // ConvertValue calls it once per line, just after opening that line's text element.
            if (m_cell.StyleIndex != null && m_cell.StyleIndex.Value < m_resources.WorkbookResources.CellFormatList.Count)
            {
                CellFormat cf = m_resources.WorkbookResources.CellFormatList[(int)m_cell.StyleIndex.Value];
                Font font = m_resources.WorkbookResources.FontList[(int)cf.FontId.Value];
                if (font == null)
                {
                    return;
                }
                FontConverter.Convert(m_resources, font, xmlWriter);
            }
        }

        /// <summary>
        /// Converting _Cell Value into table-cell properties.
        /// </summary>
        /// <param name="xmlWriter">writer to where the cell value needs to be converter</param>
        private void ConvertValue(XmlWriter xmlWriter)
        {
            CellFormat cf = null;

            if (m_cell.StyleIndex != null && m_cell.StyleIndex.Value < m_resources.WorkbookResources.CellFormatList.Count)
            {
                cf = m_resources.WorkbookResources.CellFormatList[(int)m_cell.StyleIndex.Value];
            }
            // Wrapping is enabled only by an explicit WrapText of true. Otherwise a wrap="false"
            // attribute is written further down, and wrapping is expressed by leaving that
            // attribute out.
            bool wrap = false;
            if (cf != null && cf.Alignment != null && cf.Alignment.WrapText != null)
            {
                if (cf.Alignment.WrapText.Value == true)
                {
                    wrap = true;
                }
            }

            // Vertical alignment is honoured only when ApplyAlignment is true. Top and Center map
            // directly, and every other vertical value maps to bottom, so exactly one align
            // attribute is always written.
            bool align = false;
            if (cf != null && cf.ApplyAlignment != null && cf.ApplyAlignment.HasValue
                && cf.ApplyAlignment.Value == true && cf.Alignment != null && cf.Alignment.Vertical != null
                && cf.Alignment.Vertical.HasValue)
            {
                switch (cf.Alignment.Vertical.Value)
                {
                    case VerticalAlignmentValues.Top:
                        xmlWriter.WriteAttributeString("align", "top");
                        align = true;
                        break;

                    case VerticalAlignmentValues.Center:
                        xmlWriter.WriteAttributeString("align", "center");
                        align = true;
                        break;

                    default:
                        align = true;
                        xmlWriter.WriteAttributeString("align", "bottom");
                        break;
                }
            }
            if (!align)
            {
                xmlWriter.WriteAttributeString("align", "bottom");
            }

            if (!wrap)
            {
                xmlWriter.WriteAttributeString("wrap", "false");
            }
            string value = string.Empty;
            SharedStringItem item = null;

            // Converting the cell value
            if (m_cell.DataType != null && m_cell.DataType == CellValues.SharedString)
            {
                int index = int.Parse(m_cell.CellValue.Text);
                if (index > -1 && index < m_resources.WorkbookResources.SharedString.Count)
                {
                    item = m_resources.WorkbookResources.SharedString[index];
                    value = item.InnerText;
                }
            }
            else if (m_cell.CellValue != null)
            {
                value = m_cell.CellValue.Text;
            }

            // With no CellValue the inner text of the cell is used instead. If that is empty too,
            // the cell gets only an empty right-aligned para when its horizontal alignment is
            // Right, and no run is written at all.
            if (m_cell.CellValue == null)
            {
                if(!string.IsNullOrEmpty(m_cell.InnerText))
                {
                    value = m_cell.InnerText;
                }
                else
                {
                    if (cf != null && cf.Alignment != null && cf.Alignment.Horizontal != null
                                   && cf.Alignment.Horizontal.HasValue
                                   && cf.Alignment.Horizontal.Value == HorizontalAlignmentValues.Right)
                    {
                        xmlWriter.WriteStartElement("para");
                        xmlWriter.WriteAttributeString("text-align", "right");
                        xmlWriter.WriteEndElement();
                    }
                    return;
                }
            }

            xmlWriter.WriteStartElement("para");

            // One Arabic or Hebrew character anywhere in the value marks the whole paragraph as
            // bidirectional.
            if (IsArabicOrHebrew(value))
            {
                xmlWriter.WriteAttributeString("bidi", "true");
            }
            // With ApplyAlignment set, the General or other horizontal values fall to the default
            // branch: shared strings go left and all other values go right. Without ApplyAlignment
            // only non-shared-string values get text-align="right", and shared strings get no
            // text-align.
            if (cf != null && cf.ApplyAlignment != null && cf.ApplyAlignment.HasValue && cf.ApplyAlignment.Value)
            {
                if (cf.Alignment != null && cf.Alignment.Horizontal != null && cf.Alignment.Horizontal.HasValue)
                {
                    switch (cf.Alignment.Horizontal.Value)
                    {
                        case HorizontalAlignmentValues.Left:
                            xmlWriter.WriteAttributeString("text-align", "left");
                            break;

                        case HorizontalAlignmentValues.Right:
                            xmlWriter.WriteAttributeString("text-align", "right");
                            break;

                        case HorizontalAlignmentValues.Center:
                        case HorizontalAlignmentValues.CenterContinuous:
                            xmlWriter.WriteAttributeString("text-align", "center");
                            break;

                        default:
                            if (m_cell.DataType != null && m_cell.DataType == CellValues.SharedString)
                            {
                                xmlWriter.WriteAttributeString("text-align", "left");
                            }
                            else
                            {
                                xmlWriter.WriteAttributeString("text-align", "right");
                            }
                            break;
                    }
                }
            }
            else
            {
                if (m_cell.CellValue != null)
                {
                    if (m_cell.DataType == null || m_cell.DataType != CellValues.SharedString)
                    {
                        xmlWriter.WriteAttributeString("text-align", "right");
                    }
                }
            }

            xmlWriter.WriteStartElement("run");
            // Since && binds tighter than ||, the plain path is taken for a null item, for a null
            // child list, or for a shared string with a Text child but no Run child. A shared
            // string made of runs takes the rich-text branch below.
            if (item == null || (item != null && item.ChildElements == null || item.ChildElements.First<Run>() == null && item.ChildElements.First<Text>() != null))
            {
                // Each line becomes its own text element, with an empty break element between
                // neighbours. "a\nb" gives text "a", break, text "b", and a trailing "\n" gives a
                // final empty text element.
                string[] lineBreaks = value.Split(new string[] { "\n" }, StringSplitOptions.None);
                for (int i = 0; i < lineBreaks.Length; i++)
                {
                    xmlWriter.WriteStartElement("text");
                    xmlWriter.WriteAttributeString("xml", "space", null, "preserve");
                    ConvertFont(xmlWriter);

                    if (m_cell.DataType == null || m_cell.DataType != CellValues.SharedString)
                    {
                        // Non-shared-string values are formatted line by line with the cell
                        // format's number format; shared-string text is written as stored.
                        value = XlsXUtil.FormatValue(lineBreaks[i], cf, (WorkbookResources)m_resources.WorkbookResources);
                    }
                    else
                    {
                        value = lineBreaks[i];
                    }
                    // The href attribute is repeated on every text element of the cell, so each
                    // line links to the same target.
                    ConvertHyperlink(xmlWriter);

                    xmlWriter.WriteString(value);
                    xmlWriter.WriteEndElement();
                    if (i < lineBreaks.Length - 1)
                    {
                        xmlWriter.WriteStartElement("break");
                        xmlWriter.WriteEndElement();
                    }
                }
            }
            else
            {
                IEnumerable<Run> runs = item.Elements<Run>();
                foreach (Run run in runs)
                {
                    // One Font per run is reused for all of that run's lines. Run properties with
                    // children are copied into it; otherwise it is replaced by the cell format's
                    // font.
                    Font f = new Font();
                    string[] lineBreaks = run.InnerText.Split(new string[] { "\n" }, StringSplitOptions.None);
                    for (int i = 0; i < lineBreaks.Length; i++)
                    {
                        xmlWriter.WriteStartElement("text");
                        xmlWriter.WriteAttributeString("xml", "space", null, "preserve");
                        RunProperties runPrp = run.ChildElements.First<RunProperties>();
                        if (runPrp != null && runPrp.HasChildren)
                        {
                            ExtractSharedStringFontProperties(f, runPrp);
                        }
                        else if (cf != null)
                        {
                            f = m_resources.WorkbookResources.FontList[(int)cf.FontId.Value];
                        }

                        FontConverter.Convert(m_resources, f, xmlWriter);
                        ConvertHyperlink(xmlWriter);

                        xmlWriter.WriteString(lineBreaks[i]);
                        xmlWriter.WriteEndElement();
                        if (i < lineBreaks.Length - 1)
                        {
                            xmlWriter.WriteStartElement("break");
                            xmlWriter.WriteEndElement();
                        }
                    }
                }
            }

            // Closes the run and then the para opened above; the table-cell itself is closed by
            // Write.
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Copies name, size, color, bold, italic, strike and underline from a run's properties
        /// into the given font. Fresh elements are built from each value, because an element that
        /// already has a parent cannot be attached to a second one.
        /// </summary>
        private void ExtractSharedStringFontProperties(Font font, RunProperties runPrp)
        {
            FontName volatileFontName = runPrp.ChildElements.First<FontName>();
            if (volatileFontName != null)
            {
                FontName fontName = new FontName();
                fontName.Val = volatileFontName.Val;
                font.FontName = fontName;
            }
            FontSize volatileFontSize = runPrp.ChildElements.First<FontSize>();
            if (volatileFontSize != null)
            {
                FontSize fontSize = new FontSize();
                fontSize.Val = volatileFontSize.Val;
                font.FontSize = fontSize;
            }
            Color volatileColor = runPrp.ChildElements.First<Color>();
            if (volatileColor != null)
            {
                Color color = new Color();
                color.Indexed = volatileColor.Indexed;
                color.Rgb = volatileColor.Rgb;
                color.Tint = volatileColor.Tint;
                color.Theme = volatileColor.Theme;
                font.Color = color;
            }

            Bold volatileBold = runPrp.ChildElements.First<Bold>();
            if (volatileBold != null)
            {
                Bold bold = new Bold();
                bold.Val = volatileBold.Val;
                font.Bold = bold;
            }
            Italic volatileItalic = runPrp.ChildElements.First<Italic>();
            if (volatileItalic != null)
            {
                Italic italic = new Italic();
                italic.Val = volatileItalic.Val;
                font.Italic = italic;
            }
            Strike volatileStrike = runPrp.ChildElements.First<Strike>();
            if (volatileStrike != null)
            {
                Strike strike = new Strike();
                strike.Val = volatileStrike.Val;
                font.Strike = strike;
            }
            Underline volatileUnderline = runPrp.ChildElements.First<Underline>();
            if (volatileUnderline != null)
            {
                Underline underline = new Underline();
                underline.Val = volatileUnderline.Val;
                // An underline element without a value is read as a single underline.
                if (underline.Val == null)
                {
                    underline.Val = new EnumValue<UnderlineValues>();
                    underline.Val.Value = UnderlineValues.Single;
                }
                font.Underline = underline;
            }
        }

       /// <summary>
       /// Returns true when the sheet-qualified name built in Convert is a key of the reverse
       /// hyperlink map. An empty or absent hyperlink map short-circuits to false.
       /// </summary>
       private bool IsBookmarkCell()
        {
            if (m_resources.WorkbookResources.HyperlinkResources == null || m_resources.WorkbookResources.HyperlinkResources.Values.Count == 0)
            {
                return false;
            }
            return m_resources.WorkbookResources.ReverseHyperlinkResources.ContainsKey(m_cellName);
        }

        private bool IsArabic(char ch)
        {
            // Covers the Arabic and Arabic Supplement blocks and the two Arabic presentation-form
            // ranges.
            return (ch >= '\u0600'
                    && ch <= '\u06FF')
                   || (ch >= '\u0750'
                       && ch <= '\u077F')
                   || (ch >= '\uFB50'
                       && ch <= '\uFDFF')
                   || (ch >= '\uFE70'
                       && ch <= '\uFEFF');
        }

        private bool IsHebrew(char ch)
        {
            // Covers the Hebrew block and the range FB1D to FB40 of the alphabetic presentation
            // forms.
            return (ch >= '\u0590'
                    && ch <= '\u05FF')
                   || (ch >= '\uFB1D'
                       && ch <= '\uFB40');
        }
        /// <summary>
        /// Stops at the first matching character; an empty string yields false.
        /// </summary>
        private bool IsArabicOrHebrew(string text)
        {
            foreach (char ch in text)
            {
                if (IsHebrew(ch) || IsArabic(ch))
                {
                    return true;
                }
            }
            return false;
        }

        private void ConvertHyperlink(XmlWriter xmlWriter)
        {
            // The lookup key uses the worksheet resources' Id, not the sheet name used for
            // m_cellName. A worksheet id X and reference B2 give the key "X!B2".
            if (m_resources.WorkbookResources.HyperlinkResources.Count > 0)
            {
                StringBuilder completeCellName = GetCompleteCellName(m_resources, m_cell);
                if (!m_resources.WorkbookResources.HyperlinkResources.ContainsKey(completeCellName.ToString()))
                    return;
                string hyperlinktarget = m_resources.WorkbookResources.HyperlinkResources[completeCellName.ToString()];
                if (!string.IsNullOrEmpty(hyperlinktarget))
                {
                    // A target may hold two parts separated by '|'. Only the text before the first
                    // '|' is written, so "a|b|c" becomes href="a".
                    string[] hrefAndBack = hyperlinktarget.Split('|');
                    string href = hyperlinktarget;
                    //If we have a back part, we split it and use it.
                    if (hrefAndBack.Length > 1)
                        href = hrefAndBack[0];
                    xmlWriter.WriteAttributeString("href", href);
                }
            }
        }

        /// <summary>
        /// Builds the hyperlink lookup key from the worksheet id, "!" and the cell reference. A
        /// cleared reference leaves just the id followed by "!".
        /// </summary>
        private static StringBuilder GetCompleteCellName(XlsXResources resources, Cell cell)
        {
            StringBuilder completeCellName = new StringBuilder();
            completeCellName.Append(resources.WorksheetResources.Id);
            completeCellName.Append("!");
            completeCellName.Append((string)cell.CellReference);
            return completeCellName;
        }

        #endregion // Converter Methods

        #endregion
    }
}
