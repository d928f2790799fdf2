/*
 * Wraps one conditional formatting entry of a table style, tagged by the part of the table it
 * applies to, and holds its run, paragraph, table and cell sets as helper objects. The sets start
 * empty and are replaced when the entry has the matching child. CopyImpl merges the four sets into
 * another entry, which TableStylePropertiesList uses to combine entries of the same type.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml;

namespace RallaRen
{
    internal class TableStylePr : TableStyleProperties, IPropertyCollection
    {
        /// <summary>
        /// Key used to match entries between lists.
        /// </summary>
        public TableStyleOverrideValues TableStyleType;

        public RunPr RunProperties = new RunPr();

        public ParagraphPr ParaProperties = new ParagraphPr();

        public TablePr TableProperties = new TablePr();

        public TableCellPr CellProperties = new TableCellPr();

        public TableStylePr()
        {
        }

        /// <summary>
        /// Requires the type attribute, since reading Type.Value without it throws. Each of the
        /// four child kinds is looked up and, when present, converted through the matching
        /// CreateFromStyle.
        /// </summary>
        public TableStylePr(TableStyleProperties tblStylePr)
            : base(tblStylePr.OuterXml)
        {
            TableStyleType = tblStylePr.Type.Value;
            StyleRunProperties styleRunProperties = tblStylePr.ChildElements.First<StyleRunProperties>();
            if (styleRunProperties != null)
            {
                RunProperties = RunPr.CreateFromStyle(styleRunProperties);
            }
            StyleParagraphProperties styleParagraphProperties = tblStylePr.ChildElements.First<StyleParagraphProperties>();
            if (styleParagraphProperties != null)
            {
                ParaProperties = ParagraphPr.CreateFromStyle(styleParagraphProperties);
            }
            TableStyleConditionalFormattingTableProperties tableStyleConditionalFormattingTableProperties = tblStylePr.ChildElements.First<TableStyleConditionalFormattingTableProperties>();
            if (tableStyleConditionalFormattingTableProperties != null)
            {
                TableProperties = TablePr.CreateFromStyle(tableStyleConditionalFormattingTableProperties);
            }
            TableStyleConditionalFormattingTableCellProperties tableStyleConditionalFormattingTableCellProperties = tblStylePr.ChildElements.First<TableStyleConditionalFormattingTableCellProperties>();
            if (tableStyleConditionalFormattingTableCellProperties != null)
            {
                CellProperties = TableCellPr.CreateFromStyle(tableStyleConditionalFormattingTableCellProperties);
            }
        }

        public void CopyPropertyTo(ref TableStylePr destination)
        {
            if (destination == null)
            {
                destination = new TableStylePr();
            }
            CopyImpl(destination);
        }

        /// <summary>
        /// Merges each non-null set into the destination's matching set. The destination's type is
        /// left unchanged, so callers that create a new entry must set it themselves.
        /// </summary>
        public void CopyImpl(TableStylePr destination)
        {
            if (RunProperties != null)
            {
                RunProperties.CopyPropertyTo(ref destination.RunProperties);
            }
            if (ParaProperties != null)
            {
                ParaProperties.CopyPropertyTo(ref destination.ParaProperties);
            }
            if (TableProperties != null)
            {
                TableProperties.CopyPropertyTo(ref destination.TableProperties);
            }
            if (CellProperties != null)
            {
                CellProperties.CopyPropertyTo(ref destination.CellProperties);
            }
        }

        public void WriteAttributes(XmlWriter pen)
        {
        }
    }
}
