/*
 * Footer section of a table: its grid goes in table row 2 when a header is present and in row 1
 * otherwise, after the header and body.
 */
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table footer.
    /// </summary>
    internal class TableFooter : TableComponent
    {
        #region Constructor
        public TableFooter(bool hasHeader)
            : base()
        {
            Grid.SetRow(m_tableGrid, hasHeader ? 2 : 1);
        }
        #endregion


        public override System.Windows.FrameworkElement VisualElement
        {
            get
            {
                return m_tableGrid;
            }
        }
    }
}
