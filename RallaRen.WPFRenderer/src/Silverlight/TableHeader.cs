/*
 * Header section of a table: its grid always sits in table row 0, above the body and footer.
 */
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table header.
    /// </summary>
    internal class TableHeader : TableComponent
    {
        #region Constructor
        public TableHeader()
            : base()
        {
           Grid.SetRow(m_tableGrid, 0);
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
