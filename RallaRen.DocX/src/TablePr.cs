/*
 * Extends the table properties element with a separately held border set, property sets taken from
 * a table style, and a list of conditional formatting entries. Instances come from an element,
 * from a conditional formatting block, or as empty merge targets. ExpandStyle pulls in the style
 * named by the table's style reference. It merges the style's table set under the table's own,
 * then attaches the style's run, paragraph and cell sets and its conditional entries.
 * WriteAttributes emits the four border sides as attributes on the writer's current element.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml;

namespace RallaRen
{
    internal class TablePr : TableProperties, IPropertyCollection
    {
        /// <summary>
        /// Parsed tblBorders child, held apart from the base element's own children and used by
        /// copying and writing.
        /// </summary>
        public TableBorders m_tblBorders;

        /// <summary>
        /// Sets filled from a table style by ExpandStyle; they start empty rather than null.
        /// </summary>
        public RunPr RunPropertiesFromStyle = new RunPr();

        public ParagraphPr ParagraphPropertiesFromStyle = new ParagraphPr();

        public TableCellPr TableCellPropertiesFromStyle = new TableCellPr();

        public TableStylePropertiesList TableStylePropertiesList = new TableStylePropertiesList();

        private static readonly string tblBordersStr = "tblBorders";

        public TablePr()
        {
        }

        /// <summary>
        /// The base element is rebuilt from the source's outer XML, so it is a separate tree;
        /// borders are parsed again into m_tblBorders.
        /// </summary>
        public TablePr(OpenXmlElement tableElement)
            : base(tableElement.OuterXml)
        {
            OpenXmlElement childElement = DocXUtils.GetChildElement(tableElement, tblBordersStr);
            if (childElement != null)
            {
                m_tblBorders = new TableBorders(childElement.OuterXml);
            }
        }

        /// <summary>
        /// Deep-clones only borders, cell margins, cell spacing, indentation, justification and
        /// shading from the conditional block, dropping its other children. The result passes
        /// through the element constructor, so the borders also land in m_tblBorders.
        /// </summary>
        public static TablePr CreateFromStyle(TableStyleConditionalFormattingTableProperties source)
        {
            TableProperties tableProperties = new TableProperties();
            if (source.TableBorders != null)
            {
                tableProperties.TableBorders = (TableBorders)source.TableBorders.CloneNode(true);
            }
            if (source.TableCellMarginDefault != null)
            {
                tableProperties.TableCellMarginDefault = (TableCellMarginDefault)source.TableCellMarginDefault.CloneNode(true);
            }
            if (source.TableCellSpacing != null)
            {
                tableProperties.TableCellSpacing = (TableCellSpacing)source.TableCellSpacing.CloneNode(true);
            }
            if (source.TableIndentation != null)
            {
                tableProperties.TableIndentation = (TableIndentation)source.TableIndentation.CloneNode(true);
            }
            if (source.TableJustification != null)
            {
                tableProperties.TableJustification = (TableJustification)source.TableJustification.CloneNode(true);
            }
            if (source.Shading != null)
            {
                tableProperties.Shading = (Shading)source.Shading.CloneNode(true);
            }
            return new TablePr(tableProperties);
        }

        /// <summary>
        /// Creates the target when null, then merges into it.
        /// </summary>
        public void CopyPropertyTo(ref TablePr destination)
        {
            if (destination == null)
            {
                destination = new TablePr();
            }
            CopyImpl(destination);
        }

        /// <summary>
        /// Carries only the border set, the three style-derived sets and the conditional entries;
        /// other children of the base element are not copied. The destination keeps its borders
        /// when this side has none, while each non-null style-derived set replaces the
        /// destination's with a new wrapper. Conditional entries are merged by type.
        /// </summary>
        public void CopyImpl(TablePr destination)
        {
            TablePr tablePr = this;
            if (tablePr.m_tblBorders != null)
            {
                destination.m_tblBorders = (TableBorders)tablePr.m_tblBorders.CloneNode(true);
            }
            if (tablePr.TableCellPropertiesFromStyle != null)
            {
                destination.TableCellPropertiesFromStyle = new TableCellPr((OpenXmlElement)tablePr.TableCellPropertiesFromStyle);
            }
            if (tablePr.ParagraphPropertiesFromStyle != null)
            {
                destination.ParagraphPropertiesFromStyle = new ParagraphPr((OpenXmlElement)tablePr.ParagraphPropertiesFromStyle);
            }
            if (tablePr.RunPropertiesFromStyle != null)
            {
                destination.RunPropertiesFromStyle = new RunPr(tablePr.RunPropertiesFromStyle);
            }
            TableStylePropertiesList.CopyPropertiesTo(destination.TableStylePropertiesList);
        }

        /// <summary>
        /// Does nothing when the table has no style reference or the id is not found.
        /// </summary>
        public void ExpandStyle(WordDocument parent)
        {
            if (TableStyle != null)
            {
                DocXStyle styleByID = parent.Styles.GetStyleByID(TableStyle.Val);
                if (styleByID != null)
                {
                    TablePr tableProperties = styleByID.TableProperties;
                    // Merge target: the style's table set first, then this table's set on top,
                    // then the result copied back into this object.
                    TablePr destination = new TablePr();
                    if (tableProperties != null)
                    {
                        tableProperties.CopyPropertyTo(ref destination);
                    }
                    CopyPropertyTo(ref destination);
                    destination.CopyImpl(this);
                    // These are plain reference assignments, so the table shares these objects
                    // with the style; the cell set is null when the style had no tcPr.
                    RunPropertiesFromStyle = styleByID.RunProperties;
                    ParagraphPropertiesFromStyle = styleByID.ParagraphProperties;
                    TableCellPropertiesFromStyle = styleByID.TableCellProperties;
                    // The style's own entry objects are edited and added, so the style's list sees
                    // the same changes.
                    foreach (TableStylePr tableStyleProperty in styleByID.TableStylePropertiesList)
                    {
                        if (tableStyleProperty.GetFirstChild<RunPropertiesBaseStyle>() != null)
                        {
                            RunPropertiesBaseStyle runPropertiesBaseStyle = tableStyleProperty.GetFirstChild<RunPropertiesBaseStyle>();
                            // An on/off bold with no val counts as on, so either a bare bold or
                            // val true is stored as an explicit bold true on the entry's run set.
                            if (runPropertiesBaseStyle.GetFirstChild<Bold>() != null && (runPropertiesBaseStyle.GetFirstChild<Bold>().Val == null || runPropertiesBaseStyle.GetFirstChild<Bold>().Val.Value))
                            {
                                Bold bold = new Bold();
                                bold.Val = true;
                                tableStyleProperty.RunProperties.Bold = bold;
                            }
                            if (runPropertiesBaseStyle.GetFirstChild<global::DocumentFormat.OpenXml.Wordprocessing.Color>() != null)
                            {
                                global::DocumentFormat.OpenXml.Wordprocessing.Color color = new global::DocumentFormat.OpenXml.Wordprocessing.Color();
                                color = runPropertiesBaseStyle.GetFirstChild<global::DocumentFormat.OpenXml.Wordprocessing.Color>();
                                // The color is cloned before it is stored.
                                tableStyleProperty.RunProperties.Color = color.CloneNode(true) as global::DocumentFormat.OpenXml.Wordprocessing.Color;
                            }
                        }
                        if (tableStyleProperty.GetFirstChild<TableStyleConditionalFormattingTableCellProperties>() != null)
                        {
                            TableStyleConditionalFormattingTableCellProperties conditionalCellProperties = tableStyleProperty.GetFirstChild<TableStyleConditionalFormattingTableCellProperties>();
                            if (conditionalCellProperties.GetFirstChild<TableCellBorders>() != null)
                            {
                                // The borders element is stored without cloning, so it stays
                                // inside its source tree.
                                tableStyleProperty.CellProperties.m_tcBorders = conditionalCellProperties.GetFirstChild<TableCellBorders>();
                            }
                        }
                        TableStylePropertiesList.Add(tableStyleProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Writes nothing when there are no borders; for each side present, color and size are
        /// written as given, with no unit conversion. It must be called while a start element is
        /// open on the writer.
        /// </summary>
        public void WriteAttributes(XmlWriter pen)
        {
            if (m_tblBorders != null)
            {
                if (m_tblBorders.TopBorder != null)
                {
                    if (m_tblBorders.TopBorder != null && m_tblBorders.TopBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-top-color", m_tblBorders.TopBorder.Color.Value);
                    }
                    if (m_tblBorders.TopBorder != null && m_tblBorders.TopBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-top-width", m_tblBorders.TopBorder.Size.Value.ToString());
                    }
                }
                if (m_tblBorders.BottomBorder != null)
                {
                    if (m_tblBorders.BottomBorder != null && m_tblBorders.BottomBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-bottom-color", m_tblBorders.BottomBorder.Color.Value);
                    }
                    if (m_tblBorders.BottomBorder != null && m_tblBorders.BottomBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-bottom-width", m_tblBorders.BottomBorder.Size.Value.ToString());
                    }
                }
                if (m_tblBorders.LeftBorder != null)
                {
                    if (m_tblBorders.LeftBorder != null && m_tblBorders.LeftBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-left-color", m_tblBorders.LeftBorder.Color.Value);
                    }
                    if (m_tblBorders.LeftBorder != null && m_tblBorders.LeftBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-left-width", m_tblBorders.LeftBorder.Size.Value.ToString());
                    }
                }
                if (m_tblBorders.RightBorder != null)
                {
                    if (m_tblBorders.RightBorder != null && m_tblBorders.RightBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-right-color", m_tblBorders.RightBorder.Color.Value);
                    }
                    if (m_tblBorders.RightBorder != null && m_tblBorders.RightBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-right-width", m_tblBorders.RightBorder.Size.Value.ToString());
                    }
                }
            }
        }
    }
}
