/*
 * Turns one cell of a table group into a table-cell element. Parse must run before Write, because
 * Parse reads the cell's child anchor and builds and parses the text box that Write emits as the
 * cell's content. The grid place, spans and four borders are set from outside this class. Write
 * only reads them, turning spans and borders into attributes of the element.
 */
using System;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// A cell of a table: a text shape of the table group, with its place in the grid, its spans
    /// and the border shapes that lie on its edges.
    /// </summary>
    internal class PptCellObject : DrawingObject
    {
        private readonly ShapeContainer m_shapeContainer;
        private PptObjectAnchor m_anchor;
        private PptTextBoxObject m_text;

        public PptCellObject(ShapeContainer shapeContainer)
        {
            // Kept for Parse, which reads both the anchor and the text from this same container.
            m_shapeContainer = shapeContainer;
        }

        public int RowId { get; set; }
        public int ColId { get; set; }
        public int RowSpan { get; set; }
        public int ColSpan { get; set; }
        public PptTableBorder TopBorder { get; set; }
        public PptTableBorder BottomBorder { get; set; }
        public PptTableBorder LeftBorder { get; set; }
        public PptTableBorder RightBorder { get; set; }

        public override PptObjectAnchor Anchor
        {
            get { return m_anchor; }
            set { m_anchor = value; }
        }

        public override void Parse()
        {
            m_anchor = new PptObjectAnchor(m_shapeContainer.GetChild<ChildAnchorRecord>());
            // Parent is set before Parse, so that GetParent lookups from the text box reach this
            // cell and its owners.
            m_text = new PptTextBoxObject(m_shapeContainer, true);
            m_text.Parent = this;
            m_text.Parse();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("table-cell");
            // A span of 0 or 1 writes no attribute, so the cell covers a single row or column.
            if (RowSpan > 1)
            {
                xmlWriter.WriteAttributeString("rowspan", RowSpan.ToString());
            }
            if (ColSpan > 1)
            {
                xmlWriter.WriteAttributeString("columnspan", ColSpan.ToString());
            }
            // Every attribute is written before the text, because an XmlWriter takes no attributes
            // once child content has started.
            WriteBorder(xmlWriter, "top", TopBorder);
            WriteBorder(xmlWriter, "bottom", BottomBorder);
            WriteBorder(xmlWriter, "left", LeftBorder);
            WriteBorder(xmlWriter, "right", RightBorder);
            m_text.Write(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        private void WriteBorder(XmlWriter xmlWriter, string side, PptTableBorder border)
        {
            // A missing border, or one whose width is 0 or below, adds nothing, not even a colour.
            if (border == null || border.Border.Width <= 0)
            {
                return;
            }
            xmlWriter.WriteAttributeString("border-" + side + "-width", border.Border.Width.ToString());
            if (border.Border.Fill != null)
            {
                // The colour is resolved against the owning slide's reference, found through the
                // parent chain. An empty result leaves that side with a width only.
                string color = Util.GetRgb(border.Border.Fill.FillValue, GetParent<PptSlide>().SlideReference);
                if (!String.IsNullOrEmpty(color))
                {
                    xmlWriter.WriteAttributeString("border-" + side + "-color", color);
                }
            }
        }
    }

    /// <summary>A line shape of a table group, drawn along cell edges.</summary>
    internal class PptTableBorder
    {
        public PptObjectAnchor Anchor { get; private set; }
        public ShapeBorder Border { get; private set; }

        public void Parse(ShapeContainer shapeContainer)
        {
            ChildAnchorRecord childAnchor = shapeContainer.GetChild<ChildAnchorRecord>();
            ClientAnchorRecord clientAnchor = shapeContainer.GetChild<ClientAnchorRecord>();
            // A child anchor wins over a client anchor. With neither, Anchor stays null.
            Anchor = childAnchor != null ? new PptObjectAnchor(childAnchor)
                : clientAnchor != null ? new PptObjectAnchor(clientAnchor) : null;
            ShapeStyles styles = new ShapeStyles(DocType.Ppt, ShapeType.Line);
            styles.ExtractStyles(shapeContainer.GetChildren<ShapeProperties>());
            Border = styles.Border;
        }
    }
}
