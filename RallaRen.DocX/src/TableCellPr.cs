using System;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// TableCellPr class that inherits from TableCellProperties.  The original TableCellProperties limits the number of things
    /// you can do with inheritance (the constructors have all been hidden) and it doesn't have any
    /// of the cloning/copy mechanisms built in. All of these features are necessary in order to process
    /// styles.  By having our own derived version of this class, we can make it ourselves cloneable, copyable
    /// and stylable.
    /// </summary>
    internal class TableCellPr : TableCellProperties, IPropertyCollection
    {
        // For some reason, the base TableCellProperties doesn't include this one in its bag of references,
        // but it does it CNode representation, and this gets tossed from our internal copy
        // for easier management
        public TableCellBorders m_tcBorders;
        /// <summary>
        /// Child element names used to find borders, margins and shading in the parsed XML, which
        /// are kept in the fields below.
        /// </summary>
        private static readonly string tcBorders = "tcBorders";
        private static readonly string tcMar = "tcMar";
        private static readonly string shd = "shd";
        public TableCellMargin m_tcMar;
        public Shading m_shd;

        // Border sizes are given in eighths of a point
        private const double EIGHTHS_OF_A_POINT = .125;

        /// <summary>
        /// Constructs with no children and null border, margin and shading fields.
        /// </summary>
        public TableCellPr()
            : base()
        {
        }

        /// <summary>
        /// Creates a new TableCellPr object from the XML OpenXML defines.
        /// </summary>
        /// <param name="tableCellElement"></param>
        public TableCellPr(OpenXmlElement tableCellElement)
            : base(tableCellElement.OuterXml)
        {
            // The fields are filled from the freshly parsed copy, so they reference this
            // instance's own children, not the source element's.
            m_tcBorders = DocXUtils.GetChildElement(this, tcBorders) as TableCellBorders;            
            m_shd = DocXUtils.GetChildElement(this, shd) as Shading;
            m_tcMar = DocXUtils.GetChildElement(this, tcMar) as TableCellMargin;
        }

        /// <summary>
        /// Takes only no-wrap, shading, borders, margins and vertical alignment from the
        /// conditional style. Passing the result through the XML constructor fills the border,
        /// shading and margin fields.
        /// </summary>
        public static TableCellPr CreateFromStyle(TableStyleConditionalFormattingTableCellProperties source)
        {
            var tcPr = new TableCellProperties();
            if (null != source.NoWrap)
            {
                tcPr.NoWrap = (NoWrap)source.NoWrap.CloneNode(true);
            }
            if (null != source.Shading )
            {
                tcPr.Shading = (Shading)source.Shading.CloneNode(true);
            }
            if (null != source.TableCellBorders)
            {
                tcPr.TableCellBorders = (TableCellBorders)source.TableCellBorders.CloneNode(true);
            }
            if (null != source.TableCellMargin)
            {
                tcPr.TableCellMargin = (TableCellMargin)source.TableCellMargin.CloneNode(true);
            }
            if (null != source.TableCellVerticalAlignment)
            {
                tcPr.TableCellVerticalAlignment = (TableCellVerticalAlignment)source.TableCellVerticalAlignment.CloneNode(true);
            }
            return (new TableCellPr(tcPr));
        }

        /// <summary>
        /// Merges only borders, margins and shading, held in the fields, not the base children.
        /// Borders merge side by side, so the destination keeps any side the source lacks; margins
        /// and shading are replaced whole. Vertical alignment and no-wrap are not copied.
        /// </summary>
        public void CopyPropertyTo(ref TableCellPr destination)
        {
            if (null == destination)
            {
                destination = new TableCellPr();
            }
            var source = this;
            if (null != source.m_tcBorders)
            {
                if (null == destination.m_tcBorders)
                {
                    // A fresh border set is created only when the source has borders to give.
                    destination.m_tcBorders = new TableCellBorders();
                }
                if (null != source.m_tcBorders.TopBorder)
                {
                    destination.m_tcBorders.TopBorder = (TopBorder)source.m_tcBorders.TopBorder.CloneNode(true);
                }
                if (null != source.m_tcBorders.BottomBorder)
                {
                    destination.m_tcBorders.BottomBorder = (BottomBorder)source.m_tcBorders.BottomBorder.CloneNode(true);
                }
                if (null != source.m_tcBorders.LeftBorder)
                {
                    destination.m_tcBorders.LeftBorder = (LeftBorder)source.m_tcBorders.LeftBorder.CloneNode(true);
                }
                if (null != source.m_tcBorders.RightBorder)
                {
                    destination.m_tcBorders.RightBorder = (RightBorder)source.m_tcBorders.RightBorder.CloneNode(true);
                }
                if (null != source.m_tcBorders.InsideVerticalBorder)
                {
                    destination.m_tcBorders.InsideVerticalBorder = (InsideVerticalBorder)source.m_tcBorders.InsideVerticalBorder.CloneNode(true);
                }
                if (null != source.m_tcBorders.InsideHorizontalBorder)
                {
                    destination.m_tcBorders.InsideHorizontalBorder = (InsideHorizontalBorder)source.m_tcBorders.InsideHorizontalBorder.CloneNode(true);
                }
            }
            if (null != source.m_tcMar)
            {
                destination.m_tcMar = (TableCellMargin)source.m_tcMar.CloneNode(true);
            }
            if (null != source.m_shd)
            {
                destination.m_shd = (Shading)source.m_shd.CloneNode(true);
            }
        }

        /// <summary>
        /// Writes the cell's borders (combined with the table's borders), shading and vertical alignment
        /// </summary>
        /// <param name="pen"></param>
        /// <param name="tableBorders"></param>
        /// <param name="useTopBorder"></param>
        /// <param name="useBottomBorder"></param>
        /// <param name="useLeftBorder"></param>
        /// <param name="useRightBorder"></param>
        public void WriteAttributes(XmlWriter pen, TableBorders tableBorders, bool useTopBorder, bool useBottomBorder, bool useLeftBorder, bool useRightBorder )
        {
            if (null == m_tcBorders)
            {
                // Ensures the table-border merge below has a set to fill; from here m_tcBorders is
                // never null.
                m_tcBorders = new TableCellBorders();
            }
            //first, the properties that are defined at the table scope
            if (null != tableBorders)
            {
                // if there is no top border already set for the cell, apply a border unless this cell is on the edge of the table and the
                // corresponding ...Border is null.  If so, convert the InsideHorizontalBorder instead and use that
                // as the top border.
                if( null== m_tcBorders.TopBorder)
                {
                    if ( useTopBorder )
                    {
                        if (null != tableBorders.TopBorder )
                        {
                            m_tcBorders.TopBorder = (TopBorder)tableBorders.TopBorder.CloneNode(true);
                        }
                    }
                    else if( null != tableBorders.InsideHorizontalBorder)
                    {
                        m_tcBorders.TopBorder = DocXUtils.ConvertBorder<TopBorder>(tableBorders.InsideHorizontalBorder);
                    }
                }
                if (null == m_tcBorders.BottomBorder)
                {
                    if (useBottomBorder)
                    {
                        if (null != tableBorders.BottomBorder)
                        {
                            m_tcBorders.BottomBorder = (BottomBorder)tableBorders.BottomBorder.CloneNode(true);
                        }
                    }
                    else if (null != tableBorders.InsideHorizontalBorder)
                    {
                        m_tcBorders.BottomBorder = DocXUtils.ConvertBorder<BottomBorder>(tableBorders.InsideHorizontalBorder);

                    }
                }
                if (null == m_tcBorders.LeftBorder)
                {
                    if (useLeftBorder )
                    {
                        if (null != tableBorders.LeftBorder)
                        {
                            m_tcBorders.LeftBorder = (LeftBorder)tableBorders.LeftBorder.CloneNode(true);
                        }
                    }
                    else if (null != tableBorders.InsideVerticalBorder )
                    {
                        m_tcBorders.LeftBorder = DocXUtils.ConvertBorder<LeftBorder>(tableBorders.InsideVerticalBorder);
                    }
                }
                if (null == m_tcBorders.RightBorder)
                {
                    if (useRightBorder)
                    {
                        if (null != tableBorders.RightBorder)
                        {
                            m_tcBorders.RightBorder = (RightBorder)tableBorders.RightBorder.CloneNode(true);
                        }
                    }
                    else if (null != tableBorders.InsideVerticalBorder )
                    {
                        m_tcBorders.RightBorder = DocXUtils.ConvertBorder<RightBorder>(tableBorders.InsideVerticalBorder);
                    }
                }
            }

            // now apply the combined table properties border styles
            if (null != m_tcBorders)
            {
                if (null != m_tcBorders.TopBorder)
                {
                    if (null != m_tcBorders.TopBorder && null != m_tcBorders.TopBorder.Color)
                    {
                        pen.WriteAttributeString("border-top-color", m_tcBorders.TopBorder.Color.Value);
                    }
                    if (null != m_tcBorders.TopBorder && null != m_tcBorders.TopBorder.Size)
                    {
                        // Size is in eighths of a point, so a size of 4 is 0.5 pt before
                        // conversion to pixels.
                        pen.WriteAttributeString("border-top-width", (m_tcBorders.TopBorder.Size.Value * EIGHTHS_OF_A_POINT * DocXConverterImpl.PT_TO_PX).ToString());
                    }
                }
                if (null != m_tcBorders.BottomBorder)
                {
                    if (null != m_tcBorders.BottomBorder && null != m_tcBorders.BottomBorder.Color)
                    {
                        pen.WriteAttributeString("border-bottom-color", m_tcBorders.BottomBorder.Color.Value);
                    }
                    if (null != m_tcBorders.BottomBorder && null != m_tcBorders.BottomBorder.Size)
                    {
                        pen.WriteAttributeString("border-bottom-width", (m_tcBorders.BottomBorder.Size.Value * EIGHTHS_OF_A_POINT * DocXConverterImpl.PT_TO_PX).ToString());
                    }
                }
                if (null != m_tcBorders.LeftBorder)
                {
                    if (null != m_tcBorders.LeftBorder && null != m_tcBorders.LeftBorder.Color)
                    {
                        pen.WriteAttributeString("border-left-color", m_tcBorders.LeftBorder.Color.Value);
                    }
                    if (null != m_tcBorders.LeftBorder && null != m_tcBorders.LeftBorder.Size)
                    {
                        pen.WriteAttributeString("border-left-width", (m_tcBorders.LeftBorder.Size.Value * EIGHTHS_OF_A_POINT * DocXConverterImpl.PT_TO_PX).ToString());
                    }
                }
                if (null != m_tcBorders.RightBorder)
                {
                    if (null != m_tcBorders.RightBorder && null != m_tcBorders.RightBorder.Color)
                    {
                        pen.WriteAttributeString("border-right-color", m_tcBorders.RightBorder.Color.Value);
                    }
                    if (null != m_tcBorders.RightBorder && null != m_tcBorders.RightBorder.Size)
                    {
                        pen.WriteAttributeString("border-right-width", (m_tcBorders.RightBorder.Size.Value * EIGHTHS_OF_A_POINT * DocXConverterImpl.PT_TO_PX).ToString());
                    }
                }
            }
            //and now apply the shading for this cell.  First see if there is an override at the table cell properties level
            Shading shd = base.GetFirstChild<Shading>();
            if (null == shd)
                shd = m_shd;
            if (null != shd)
            {
                // A missing pattern is treated as Nil and written back onto the element, so the
                // fill rule below applies.
                if (null == shd.Val)
                    shd.Val = ShadingPatternValues.Nil;
                if ((shd.Val.Value == ShadingPatternValues.Clear ||
                    shd.Val.Value == ShadingPatternValues.Nil) &&
                    null != shd.Fill)
                {
                    string fillValue = shd.Fill.Value == "auto" ? "white" : shd.Fill.Value;
                    pen.WriteAttributeString("fill", fillValue);
                }
                // handle a solid pattern - use only the pattern color
                // and not the fill.
                else if ((shd.Val.Value == ShadingPatternValues.Solid) && (null != shd.Color))
                {
                    // "auto" for a solid pattern color is black; for a clear fill it is white, as
                    // above.
                    var colorValue = shd.Color.Value == "auto" ? "black" : shd.Color.Value;

                    pen.WriteAttributeString("fill", colorValue);
                }
                else if (null != shd.Color && null != shd.Fill)
                {
                    pen.WriteAttributeString("fill", DocXUtils.BlendColors(shd));
                }
            }

            // Alignment is read only from the base children, never from a style merge. With no
            // alignment element, cells align to the top.
            TableCellVerticalAlignment alignment = base.GetFirstChild<TableCellVerticalAlignment>();
            if (null != alignment)
            {
                pen.WriteAttributeString("align", alignment.Val.Value.ToString().ToLower());
            }
            else
            {
                pen.WriteAttributeString("align", "top");
            }

        }

        public void WriteAttributes(XmlWriter pen)
        {
            // With no table borders, only the cell's own borders are written; the edge flags then
            // have no effect.
            this.WriteAttributes(pen, null, true, true, true, true);
        }
    }
}
