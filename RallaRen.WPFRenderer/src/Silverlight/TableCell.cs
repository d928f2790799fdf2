/*
 * TableCell builds one table cell as a Border that wraps a StackPanel, and the StackPanel holds
 * the visuals of the cell's child objects. Constructors fix the grid position, spans and a first
 * border setting. ExtractProperties copies span, fill, wrap, align and per-side border attributes
 * into fields, and one of the LoadVisualChildren overloads later turns those fields into
 * thickness, brush, margin and background, then loads and attaches the children. For that reason
 * ExtractProperties must run before loading. AnchorCellInTable re-applies the row, column and
 * spans, and GetCellWidth and GetCellHeight add up the sizes of the columns and rows the cell
 * spans.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table Cell.
    /// </summary>
    internal class TableCell : UIElementObject
    {
        #region Private Members
        /// <summary>
        /// Only the first constructor sets this; the other two constructors leave it false.
        /// </summary>
        bool m_tableHasAllBorder;
        /// <summary>
        /// This Border is the cell's visual element and is returned by both VisualElement and
        /// Border. In every constructor its Child is m_stackPanelCell.
        /// </summary>
        private Border                      m_visualElement;
        private StackPanel                  m_stackPanelCell;
        /// <summary>
        /// Spans start at 1, but the third constructor can store 0. GetCellWidth and GetCellHeight
        /// treat 0 as 1 through Math.Max, and IncrementColumnSpan treats it as one column.
        /// </summary>
        private int                         m_rowSpan = 1;
        private int                         m_columnSpan = 1;
        private int                         m_rowIdx;
        private int                         m_columnIdx;
        private Brush                       m_background;
        /// <summary>
        /// These hold the raw attribute text for the spans and stay empty when the attribute is
        /// absent, separate from the parsed numbers.
        /// </summary>
        private string                      m_columnSpanStr = string.Empty;
        private string                      m_rowSpanStr = string.Empty;
        /// <summary>
        /// Each side holds a width and a colour. The width stays 0 and the colour null until
        /// ExtractProperties sets them, and both LoadVisualChildren overloads read all four sides.
        /// </summary>
        private BorderInfo                  m_leftBorder;
        private BorderInfo                  m_topBorder;
        private BorderInfo                  m_rightBorder;
        private BorderInfo                  m_bottomBorder;
        private bool                        m_wrap;
        private string                      m_align;
        /// <summary>
        /// This stays at its default, Stretch, unless an align attribute of "top", "center" or
        /// "bottom" is seen.
        /// </summary>
        VerticalAlignment                   m_verticalAlignment;
        #endregion

        #region Constructors
        /// <summary>
        /// This constructor sets no brush, thickness or grid position. Border values come from
        /// LoadVisualChildren, and the position comes from AnchorCellInTable.
        /// </summary>
        public TableCell(bool tableHasAllBorders)
        {
            m_tableHasAllBorder = tableHasAllBorders;
            m_visualElement = new Border();
            m_stackPanelCell = new StackPanel();
            m_visualElement.Child = m_stackPanelCell;
        }

        /// <summary>
        /// The black brush and thickness set here are replaced in LoadVisualChildren, because every
        /// branch of its brush chain assigns a brush and the thickness is rebuilt from the border
        /// fields.
        /// </summary>
        public TableCell(Thickness borderThickness)
        {
            m_visualElement = new Border();
            m_stackPanelCell = new StackPanel();
            m_visualElement.Child = m_stackPanelCell;
            m_visualElement.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Black);
            m_visualElement.BorderThickness = borderThickness;
        }

        /// <summary>
        /// The Border is placed in the grid right away. A later change through RowIdx, ColumnIdx or
        /// the span properties reaches the grid only after AnchorCellInTable runs.
        /// </summary>
        public TableCell(int rowIdx, int columnIdx, int rowSpan, int columnSpan, Thickness borderThickness)
        {
            m_rowIdx = rowIdx;
            m_columnIdx = columnIdx;
            m_rowSpan = rowSpan;
            m_columnSpan = columnSpan;
            m_visualElement = new Border();
            m_stackPanelCell = new StackPanel();
            Grid.SetColumn(m_visualElement, columnIdx);
            Grid.SetRow(m_visualElement, rowIdx);
            m_visualElement.BorderThickness = borderThickness;
            m_visualElement.Child = m_stackPanelCell;
            // A span of 0 is not applied, so the grid's default span of 1 stays in effect.
            if (columnSpan != 0)
                Grid.SetColumnSpan(m_visualElement, columnSpan);
            if (rowSpan != 0)
                Grid.SetRowSpan(m_visualElement, rowSpan);
        }
        #endregion

        /// <summary>
        /// Attributes that are absent leave earlier values unchanged, so calling this more than
        /// once merges the attribute sets.
        /// </summary>
        public void ExtractProperties(System.Collections.Generic.Dictionary<string, string> attributes)
        {
            
            // Extract row span
            if (attributes.ContainsKey("rowspan"))
            {
                m_rowSpanStr = attributes["rowspan"];
                // Convert.ToInt16 throws on non-numeric or out-of-range text; the raw string is
                // kept separately for RowSpanStr.
                m_rowSpan = Convert.ToInt16(attributes["rowspan"]);
            }

            // Extract column span
            if (attributes.ContainsKey("columnspan"))
            {
                m_columnSpanStr = attributes["columnspan"];
                m_columnSpan = Convert.ToInt16(attributes["columnspan"]);
            }

            // Extract filling color
            if (attributes.ContainsKey("fill"))
            {
                m_background = ColorHelper.GetBrushFromColorString(attributes["fill"]);
            }

            if (attributes.ContainsKey("wrap"))
            {
                // Only the exact value "true" turns wrapping on; a later "false" never turns it
                // off.
                if (attributes["wrap"] == "true")
                m_wrap = true;
            }

            // The raw align text is kept for the Align property even when it matches none of the
            // cases below.
            if (attributes.ContainsKey("align"))
                {
                    m_align = attributes["align"];

                    // An unrecognised align value leaves m_verticalAlignment at its default,
                    // Stretch.
                    switch (m_align)
                    {
                        case "top":
                            m_verticalAlignment = VerticalAlignment.Top;
                            break;
                        case "center":
                            m_verticalAlignment = VerticalAlignment.Center;
                            break;
                        case "bottom":
                            m_verticalAlignment = VerticalAlignment.Bottom;
                            break;
                        default:
                            break;
                    }
                }

            if (attributes.ContainsKey("border-left-width"))
            {
                // If parsing fails, TryParse writes 0 to the width, so a bad value gives no border
                // on that side.
                double.TryParse(attributes["border-left-width"], out m_leftBorder.Width);
            }

            if (attributes.ContainsKey("border-left-color"))
            {
                m_leftBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-left-color"]);
            }

            if (attributes.ContainsKey("border-top-width"))
            {
                double.TryParse(attributes["border-top-width"], out m_topBorder.Width);
            }

            if (attributes.ContainsKey("border-top-color"))
            {
                m_topBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-top-color"]);
            }

            if (attributes.ContainsKey("border-right-width"))
            {
                double.TryParse(attributes["border-right-width"], out m_rightBorder.Width);
            }

            if (attributes.ContainsKey("border-right-color"))
            {
                m_rightBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-right-color"]);
            }

            if (attributes.ContainsKey("border-bottom-width"))
            {
                double.TryParse(attributes["border-bottom-width"], out m_bottomBorder.Width);
            }

            if (attributes.ContainsKey("border-bottom-color"))
            {
                m_bottomBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-bottom-color"]);
            }            

        }


        /// <summary>
        /// Configures where the visual element to be placed in a table.
        /// </summary>
        public void AnchorCellInTable()
        {
            // Unlike the third constructor, this only applies spans above 1. A span of 0 or 1 is
            // never written here.
            Grid.SetColumn(m_visualElement, m_columnIdx);
            Grid.SetRow(m_visualElement, m_rowIdx);
            // Spans of 1 or less are left unset so the grid uses its default span of 1.
            if (m_columnSpan > 1)
            {
                Grid.SetColumnSpan(m_visualElement, m_columnSpan);
            }
            if (m_rowSpan > 1)
            {
                Grid.SetRowSpan(m_visualElement, m_rowSpan);
            }
        }
        
        /// <summary>
        /// Construct the layout of the cell.
        /// </summary>
        public override void LoadVisualChildren()
        {
            if (m_background == null)
            {
                // Cells with no fill get the page's transparent brush; this needs a PageObject
                // ancestor.
                m_background = GetAncestor<PageObject>().GetTransparentBrush();
            }

            Table containingTable = GetAncestor<Table>();

            // This overwrites any thickness given to a constructor. A side whose width was never
            // set is 0 wide, so border-left-width "2" alone gives Thickness(2,0,0,0).
            m_visualElement.BorderThickness = new Thickness(m_leftBorder.Width, m_topBorder.Width, m_rightBorder.Width, m_bottomBorder.Width);

            // A Border has a single brush, so the first colour found in the order left, right,
            // top, bottom is used for all four sides, with black as the fallback.
            if (m_leftBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_leftBorder.Color;
            }
            else if (m_rightBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_rightBorder.Color;
            }
            else if (m_topBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_topBorder.Color;
            }
            else if (m_bottomBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_bottomBorder.Color;
            }
            else
            {
                m_visualElement.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            m_visualElement.Background = m_background;
            // Negative half-width margins make neighbouring cells overlap by half a border each,
            // so shared edges look one border thick; for example, a 2 pixel left border gives a
            // margin of -1.
            m_visualElement.Margin = new System.Windows.Thickness(-m_leftBorder.Width/2, -m_topBorder.Width/2, -m_rightBorder.Width/2, -m_bottomBorder.Width/2);
            // This aligns the stack of children inside the Border, not the Border within its grid
            // cell.
            m_stackPanelCell.VerticalAlignment = m_verticalAlignment;

            // Every child builds its visuals before any of them is attached, so each VisualElement
            // read in the next loop is already loaded.
            foreach (var child in m_children)
            {
                child.LoadVisualChildren();
            }

            foreach (var child in m_children)
            {
                m_stackPanelCell.Children.Add(child.VisualElement);
            }
        }

        /// <summary>
        /// Construct the layout of the cell.
        /// </summary>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            Table containingTable = GetAncestor<Table>();

            m_visualElement.BorderThickness = new Thickness(m_leftBorder.Width, m_topBorder.Width, m_rightBorder.Width, m_bottomBorder.Width);

            if (m_leftBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_leftBorder.Color;
            }
            else if (m_rightBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_rightBorder.Color;
            }
            else if (m_topBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_topBorder.Color;
            }
            else if (m_bottomBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_bottomBorder.Color;
            }
            else
            {
               m_visualElement.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            // Unlike the single-argument overload, this one does not replace a null fill with the
            // transparent brush, so a cell without a fill attribute gets a null Background here.
            m_visualElement.Background = m_background;
            m_visualElement.Margin = new System.Windows.Thickness(-m_leftBorder.Width/2, -m_topBorder.Width/2, -m_rightBorder.Width/2, -m_bottomBorder.Width/2);
            m_stackPanelCell.VerticalAlignment = m_verticalAlignment;

            foreach (var child in m_children)
            {
                child.LoadVisualChildren(front, back);
            }

            foreach (var child in m_children)
            {
                
                // Bookmarks are laid out but never added to the cell's visuals.
                if (child is BookmarkObject)
                {
                    continue;
                }
                else if (child is DrawingObject dp)
                {
                    // An absolutely positioned child with a z-index goes to the canvases passed in
                    // rather than into the cell: ZIndex 0 or more goes to front, and a negative
                    // one goes to back. ActualParent records this cell, since the visual no longer
                    // sits under the cell's Border.
                    if (dp.LayoutOptions.Position == Position.Absolute && dp.HasZIndex)
                    {
                        dp.ActualParent = this;
                        if (dp.ZIndex >= 0)
                        {
                            front.Children.Add(child.VisualElement);
                            continue;
                        }
                        else
                        {
                            back.Children.Add(child.VisualElement);
                            continue;
                        }
                    }
                }
                
              // All other children are stacked in the cell in their m_children order, including
              // absolutely positioned ones without a z-index.
              m_stackPanelCell.Children.Add(child.VisualElement);
                
            }
        }

        public override FrameworkElement VisualElement
        {
            get 
            {
                return m_visualElement;
            }
        }

        #region Properties
        public Brush Background
        {
            get { return m_background; }
            set { m_background = value; }
        }

        public int RowSpan
        {
            get { return m_rowSpan; }
            set { m_rowSpan = value; }
        }

        public int ColumnSpan
        {
            get { return m_columnSpan; }
            set { m_columnSpan = value; }
        }

        public int RowIdx
        {
            get { return m_rowIdx; }
            set { m_rowIdx = value; }
        }

        public int ColumnIdx
        {
            get { return m_columnIdx; }
            set { m_columnIdx = value; }
        }

        public bool Wrap
        {
            get { return m_wrap; }
            set { m_wrap = value; }
        }

        /// <summary>
        /// A span above 0 simply grows by one, so 3 becomes 4.
        /// </summary>
        public void IncrementColumnSpan()
        {
            // A span of 0 means one column, so growing it gives 2 and not 1.
            if (m_columnSpan == 0)
            {
                m_columnSpan = 2;
                return;
            }
            m_columnSpan++;
        }


        /// <summary>
        /// The loop starts at m_columnIdx. If the index plus the span runs past the end of the
        /// list, the List indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public double GetCellWidth(List<double> columnWidthList)
        {
            double width = 0;
            
            // Sums the widths of the spanned columns, e.g. index 1 with span 2 over [50,60,70]
            // gives 130; the index plus the span must not exceed the list length.
            for (int i = m_columnIdx; i < m_columnIdx + Math.Max(m_columnSpan, 1); i++)
            {
                width += columnWidthList[i];
            }

            return width;
        }

        /// <summary>
        /// This sums row heights the same way. For example, row 0 with span 0 over [20, 30] gives
        /// 20, because the span is treated as 1.
        /// </summary>
        public double GetCellHeight(List<double> rowHeightList)
        {
            double height = 0;

            for (int i = m_rowIdx; i < m_rowIdx + Math.Max(m_rowSpan, 1); i++)
            {
                height += rowHeightList[i];
            }

            return height;
        }

        /// <summary>
        /// This is the same object as VisualElement, typed as Border for callers that need border
        /// members.
        /// </summary>
        public Border Border
        {
            get { return m_visualElement; }
        }

        /// <summary>
        /// These properties return whatever ExtractProperties stored. Width is 0 and Color is null
        /// for a side that was not given.
        /// </summary>
        public BorderInfo LeftBorder
        {
            get { return m_leftBorder; }
        }

        public BorderInfo TopBorder
        {
            get { return m_topBorder; }
        }

        public BorderInfo RightBorder
        {
            get { return m_rightBorder; }
        }

        public BorderInfo BottomBorder
        {
            get { return m_bottomBorder; }
        }

        public string Align
        {
            get { return m_align; }
        }

        /// <summary>
        /// This is the raw text of the rowspan attribute, or empty when it was absent, while
        /// RowSpan holds the parsed number.
        /// </summary>
        public string RowSpanStr
        {
            get { return m_rowSpanStr; }
        }

        public string ColumnSpanStr
        {
            get { return m_columnSpanStr; }
        }

        #endregion

        /// <summary>
        /// This returns the fill as stored. It stays null for a cell without a fill attribute until
        /// the single-argument LoadVisualChildren fills in the page's transparent brush.
        /// </summary>
        public override Brush GetBackground()
        {
            return m_background;
        }
    }
}
