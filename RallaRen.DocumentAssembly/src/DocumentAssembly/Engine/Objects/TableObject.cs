/*
 * Describes a table: its border flag, its column widths with the grid built from them, and its
 * sections as children. Write emits the table, its grid columns and its sections through the
 * export context. GetLayoutHeight sums the sections' heights and adds a margin.
 */
using DocumentFormat.OpenXml;
using System.Collections.Generic;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableObject : BaseObject
    {
        private bool m_hasAllBorders;
        /// <summary>
        /// Counts AddColumnWidth calls unless set directly through NoOfColumns.
        /// </summary>
        private int m_noOfColumns;

        public bool HasAllBorders
        {
            get
            {
                return m_hasAllBorders;
            }
        }
        public int NoOfColumns
        {
            get
            {
                return m_noOfColumns;
            }
            set
            {
                m_noOfColumns = value;
            }
        }

        private CellSpanGroup m_activeSpans;
        public CellSpanGroup ActiveSpans
        {
            get
            {
                return m_activeSpans;
            }
            set
            {
                m_activeSpans = value;
            }
        }

        private List<double> columnWidthList = new List<double>();

        TableGridObject tableGrid;

        public TableObject(bool hasAllBorders)
        {
            m_hasAllBorders = hasAllBorders;
            m_activeSpans = new CellSpanGroup();
            m_noOfColumns = 0;
        }

        public void AddColumnWidth(double columnWidth)
        {
            // Widths are truncated toward zero before storing, so 72.9 becomes 72 in both the list
            // and the grid column.
            columnWidth = (int)columnWidth;
            columnWidthList.Add(columnWidth);

            if(tableGrid == null)
            {
                tableGrid = new TableGridObject();
            }
            tableGrid.AddChildren(new TableGridColObject(columnWidth));
            m_noOfColumns++;
        }

        public List<double> GetColumnWidth()
        {
            // Returns the list itself, so callers that change it change the table's widths.
            return columnWidthList;
        }

        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            // A table with no columns writes nothing, not even its sections.
            if (m_noOfColumns == 0)
            {
                return;
            }

            OpenXmlElement table = ctx.Write(this, elem);

            OpenXmlElement grid = ctx.Write(tableGrid, table);
            // tableGrid is null when the column count was set through NoOfColumns without
            // AddColumnWidth; the grid's columns are skipped then.
            if (tableGrid != null)
            {
                foreach (BaseObject child in tableGrid.Children)
                {
                    child.Write(ctx, grid);
                }
            }

            foreach (BaseObject child in Children)
            {
                child.Write(ctx, table);
            }
            ctx.EndTable(table);
        }

        public override double GetLayoutHeight(DocumentExportContext ctx)
        {
            var height = 0.0;
            foreach (BaseObject child in m_children)
            {
                height += child.GetLayoutHeight(ctx);
            }
            //Increase the height of table by 30% as a buffer
            height = height * 1.3;

            // Sections summing to 100 give 130.
            return height;
        }
    }
}
