/*
 * Describes one table cell: row and column span, fill colour, per-side borders and vertical text
 * alignment parsed from attributes. It is written as a cell element holding its children.
 * SpanClone makes the placeholder cell that TableRowObject inserts into later rows a row span
 * covers, and GetLayoutHeight gives the height TableComponent uses to size rows.
 */
using DocumentFormat.OpenXml;
using System.Collections.Generic;
using System.Drawing;
using A = DocumentFormat.OpenXml.Drawing;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    /// <summary>
    /// Width and brush of one cell border; unset sides keep width 0 and a null brush.
    /// </summary>
    struct BorderInfo
    {
        public double Width;
        public Brush Color;
    }

    class TableCellObject : BaseObject
    {
        /// <summary>
        /// Value written into a clone's "rowspan" to mark it as a placeholder; TableComponent skips
        /// cells carrying it when measuring rows.
        /// </summary>
        public const string EXTRA_ROW_SPAN_CELL = "empty";
        public Color? BackgroundColor { get; private set; }
        public A.TextAnchoringTypeValues? TextVerticalAlignment { get; private set; }
       
        private bool m_tableHasAllBorders;

        private int m_rowSpan = 1;
        private int m_columnSpan = 1;

        public TableCellObject(bool tableHasAllBorders)
        {
            m_tableHasAllBorders = tableHasAllBorders;
        }
        public TableCellObject SpanClone()
        {
            var clone = new TableCellObject(m_tableHasAllBorders);
            // The attribute dictionary is copied, so changing the clone's "rowspan" leaves the
            // head cell's untouched; "columnspan" and the other attributes carry over.
            clone.Attributes = new Dictionary<string, string>(Attributes);
            clone.Attributes["rowspan"] = EXTRA_ROW_SPAN_CELL;
            // The clone gets one new empty paragraph instead of the head cell's children.
            clone.AddChildren(new ParagraphObject());
            return clone;
        }
        private BorderInfo m_leftBorder;
        private BorderInfo m_topBorder;
        private BorderInfo m_rightBorder;
        private BorderInfo m_bottomBorder;
    
        public void ExtractProperties(Dictionary<string, string> attributes)
        {
            if (attributes.ContainsKey("rowspan"))
            {
                // Convert.ToInt16 throws FormatException for text that is not a number and
                // OverflowException beyond the Int16 range.
                m_rowSpan = System.Convert.ToInt16(attributes["rowspan"]);
            }
            if (attributes.ContainsKey("columnspan"))
            {
                m_columnSpan = System.Convert.ToInt16(attributes["columnspan"]);
            }
            if (attributes.ContainsKey("fill"))
            {
                this.BackgroundColor = ColorHelper.ParseColorString(attributes["fill"]);
            }
            if(attributes.ContainsKey("border-left-width"))
            {
                 // TryParse writes 0 into the width on failure, so an unreadable width clears any
                 // earlier one.
                 double.TryParse(attributes["border-left-width"], out m_leftBorder.Width);
            }
            if(attributes.ContainsKey("border-left-color"))
            {
                m_leftBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-left-color"]);
            }
            if(attributes.ContainsKey("border-top-width"))
            {
                 double.TryParse(attributes["border-top-width"], out m_topBorder.Width);
            }
            if(attributes.ContainsKey("border-top-color"))
            {
                m_topBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-top-color"]);
            }
            if(attributes.ContainsKey("border-right-width"))
            {
                 double.TryParse(attributes["border-right-width"], out m_rightBorder.Width);
            }
            if(attributes.ContainsKey("border-right-color"))
            {
                m_rightBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-right-color"]);
            }
            if(attributes.ContainsKey("border-bottom-width"))
            {
                 double.TryParse(attributes["border-bottom-width"], out m_bottomBorder.Width);
            }
            if(attributes.ContainsKey("border-bottom-color"))
            {
                m_bottomBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-bottom-color"]);
            }
            if (attributes.ContainsKey("align"))
            {
                string alignValue = attributes["align"];
                // Only "top", "center" and "bottom" are recognised; any other value leaves
                // TextVerticalAlignment as it was, which is null if it was never set.
                switch (alignValue)
                {
                    case "top":
                        TextVerticalAlignment = A.TextAnchoringTypeValues.Top;
                        break;
                    case "center":
                        TextVerticalAlignment = A.TextAnchoringTypeValues.Center;
                        break;
                    case "bottom":
                        TextVerticalAlignment = A.TextAnchoringTypeValues.Bottom;
                        break;
                    default:
                        break;
                }
            }

        }
        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            OpenXmlElement cell = ctx.Write(this, elem);
            foreach (BaseObject child in Children)
            {
                child.Write(ctx, cell);
            }

            // EndTableCell is called after every child has been written into the cell element.
            ctx.EndTableCell(cell);
        }

        public override double GetLayoutHeight(DocumentExportContext ctx)
        {
            var height = 0.0;
            foreach (BaseObject child in m_children)
            {
                height += child.GetLayoutHeight(ctx);
            }
            // Children are summed as stacked content, and only the top and bottom borders are
            // added: paragraphs of 12 and 18 with borders of width 1 give 32.
            height += m_topBorder.Width;
            height += m_bottomBorder.Width;

            return height;
        }
    }
}
