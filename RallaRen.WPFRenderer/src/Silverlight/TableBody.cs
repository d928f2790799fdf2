/*
 * Body section of a table: its grid goes in table row 1 when a header is present and in row 0
 * otherwise, and that grid is its visual element.
 */
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table Body.
    /// </summary>
    internal class TableBody : TableComponent
    {
        #region Constructor
        public TableBody(bool hasHeader)
            : base()
        {
            Grid.SetRow(m_tableGrid, hasHeader ? 1 : 0);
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
