/*
 * Renders a table as a Grid inside a left-aligned Border. Each child section gets a row definition
 * and has its visual placed in the grid, and the border's width is set to the sum of the column
 * widths gathered through AddColumnWidth. The background brush is parsed in ExtractProperties but
 * reaches the grid only when ApplyProperties is called. The overload that takes front and back
 * canvases moves absolutely positioned drawing objects with a z-index out of the grid.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table Element.
    /// </summary>
    internal class Table : UIElementObject
    {
        #region Private Members
        #region Properties
        /// <summary>
        /// Stays null unless ExtractProperties finds a "background" attribute.
        /// </summary>
        Brush background;
        #endregion
        public bool HasHeader;
        private bool m_hasAllBorders;
        private Border visualElement;
        private Grid tableGrid;
        /// <summary>
        /// Holds the widths truncated to whole numbers by AddColumnWidth. Its sum sets the border
        /// width.
        /// </summary>
        private List<double> columnWidthList = new List<double>();
        #endregion
        public bool HasAllBorders { get { return m_hasAllBorders; } }

        public Table(bool hasAllBorders)
        {
            m_hasAllBorders = hasAllBorders;
            visualElement = new Border();
            tableGrid = new Grid();
            HasHeader = false;
            // The border is the visual returned to the parent, and the grid with its rows sits
            // inside it.
            visualElement.Child = tableGrid;
            visualElement.HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Construct the layout of the table.
        /// </summary>
        public override void LoadVisualChildren()
        {
            // Every child's visuals are built and a row is added per child before any child visual
            // is added to the grid.
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren();
                tableGrid.RowDefinitions.Add(new RowDefinition());
            }
            foreach (UIElementObject child in m_children)
            {
                tableGrid.Children.Add(child.VisualElement);
            }

            // For example, widths added as 100.7 and 50.2 are stored as 100 and 50, so the border
            // is 150 wide. With no widths the border width is 0.
            double totalWidth = 0;
            foreach (double width in columnWidthList)
            {
                totalWidth += width;
            }
            visualElement.Width = totalWidth;
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren(front, back);
                // A row is added for every child, including children that the next loop moves onto
                // a canvas.
                tableGrid.RowDefinitions.Add(new RowDefinition());
            }
            foreach (UIElementObject child in m_children)
            {
                // An absolutely positioned drawing object with a z-index goes onto the front
                // canvas when its ZIndex is 0 or more and onto the back canvas when it is
                // negative, with the table recorded as its ActualParent. All other children go
                // into the grid.
                if (child is DrawingObject dp)
                {
                    if (dp.LayoutOptions.Position == Position.Absolute && dp.HasZIndex)
                    {
                        dp.ActualParent = this;
                        if (dp.ZIndex >= 0)
                        {
                            front.Children.Add(child.VisualElement);
                        }
                        else
                        {
                            back.Children.Add(child.VisualElement);
                        }
                    }
                    else
                    {
                        tableGrid.Children.Add(child.VisualElement);
                    }
                }
                else
                {
                    tableGrid.Children.Add(child.VisualElement);
                }
            }

            double totalWidth = 0;
            foreach (double width in columnWidthList)
            {
                totalWidth += width;
            }
            visualElement.Width = totalWidth;
        }

        public override FrameworkElement VisualElement
        {
            get
            {
                return visualElement;
            }
        }

        public void AddColumnWidth(double columnWidth)
        {
            // The cast truncates toward zero, so 120.9 becomes 120 and -3.5 becomes -3.
            columnWidth = (int) columnWidth;
            columnWidthList.Add(columnWidth);
        }

        public List<double> GetColumnWidth()
        {
            // Returns the live list, so a caller's changes to it also change the width computed in
            // LoadVisualChildren.
            return columnWidthList;
        }

        public void ExtractProperties(Dictionary<string, string> attributes)
        {
            // Extract background.
            if (attributes.ContainsKey("background"))
            {
                background = ColorHelper.GetBrushFromColorString(attributes["background"]);
            }
        }

        /// <summary>
        /// Apply all the layout properties.
        /// </summary>
        public void ApplyProperties()
        {
            // When no background was extracted this assigns null, which clears any grid
            // background.
            tableGrid.Background = background;
        }
    }
}
