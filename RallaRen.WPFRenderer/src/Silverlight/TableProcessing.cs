/*
 * CanvasObject wraps a white, top-left aligned Canvas and fills it with its children's visual
 * elements. Every child first loads its own children, and bookmarks, text block info and
 * line-break annotations are then left out. The two-canvas overload also moves absolutely
 * positioned drawing objects that have a z-index onto a front or back canvas. Cell and
 * CellSpanGroup record merged-cell areas as inclusive row and column ranges, and IsInMulticell
 * reports whether a grid position lies inside a merge without being its top-left anchor.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    class CanvasObject : UIElementObject
    {
        private System.Windows.Controls.Canvas m_visualElement;
        private double m_width;
        private double m_height;
        private double m_marginLeft;

        public CanvasObject(double _width, double _height, double _marginLeft)
        {
            m_width = _width;
            m_height = _height;
            m_marginLeft = _marginLeft;

            m_visualElement = new Canvas();
            // A zero width, height or margin leaves that Canvas property at its default instead of
            // setting it to zero.
            if (m_width != 0)
            {
                m_visualElement.Width = m_width;
            }

            if (m_height != 0)
            {
                m_visualElement.Height = m_height;
            }

            if (m_marginLeft != 0)
            {
                m_visualElement.Margin = new Thickness(m_marginLeft, 0, 0f, 0f);
            }

            m_visualElement.HorizontalAlignment = HorizontalAlignment.Left;
            m_visualElement.VerticalAlignment = VerticalAlignment.Top;
            m_visualElement.Background = new SolidColorBrush(Colors.White);
        }

        public override System.Windows.FrameworkElement VisualElement
        {
            get { return m_visualElement; }
        }

        /// <summary>
        /// All children load in a separate first pass, so nested visuals are complete before any
        /// element is added to this canvas.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren();
            }

            foreach (UIElementObject child in m_children)
            {
                // Because && binds tighter than ||, annotations are skipped only when they are
                // line breaks, which matches the grouping written out in the other overload.
                if ((child is BookmarkObject)
                    || (child is TextBlockInfo)
                    || (child is AnnotationObject) && ((AnnotationObject)child).AnnotationType == AnnotationType.LineBreak)
                    continue;

                if (child is Text)
                {
                    // When a Text has a background rectangle, this overload adds only the
                    // rectangle and skips the Text's own VisualElement.
                    if (((Text)child).BackgroundRectangle != null)
                    {
                        m_visualElement.Children.Add(((Text)child).BackgroundRectangle);
                        continue;
                    }
                }

                m_visualElement.Children.Add(child.VisualElement);
            }
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren(front, back);

            }

            foreach (UIElementObject child in m_children)
            {
                if ((child is TextBlockInfo)
                    || (child is BookmarkObject)
                    || ((child is AnnotationObject) && ((AnnotationObject)child).AnnotationType == AnnotationType.LineBreak))
                    continue;

                if (child is Text)
                {
                    // Here the rectangle is added and control then falls through, so the Text's
                    // own element is added after it and sits above it.
                    if (((Text)child).BackgroundRectangle != null) m_visualElement.Children.Add(((Text)child).BackgroundRectangle);
                }

                if (child is DrawingObject)
                {
                    DrawingObject drawingObjectChild = (DrawingObject)child;
                    // An absolute drawing object with a z-index goes to the front canvas when
                    // ZIndex >= 0 and to the back canvas otherwise, so 0 goes front and -1 goes
                    // back. Every other drawing object stays in this canvas.
                    if ((drawingObjectChild.LayoutOptions.Position == Position.Absolute)
                        && (drawingObjectChild.HasZIndex))
                    {
                        drawingObjectChild.ActualParent = this;
                        if (drawingObjectChild.ZIndex >= 0)
                            front.Children.Add(child.VisualElement);
                        else
                            back.Children.Add(child.VisualElement);
                    }
                    else
                        m_visualElement.Children.Add(child.VisualElement);
                }
                else
                    m_visualElement.Children.Add(child.VisualElement);
            }
        }

        public double MarginLeft
        {
            get { return m_marginLeft; }
        }
    }

    /// <summary>
    /// Describes a merged area whose first and last row and column bounds are all inclusive.
    /// </summary>
    class Cell
    {
        public int firstRow;
        public int firstColumn;
        public int lastRow;
        public int lastColumn;

        public Cell(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        /// <summary>
        /// Orders by first row and then by first column and ignores the last bounds; for example
        /// (1,3) sorts before (2,0).
        /// </summary>
        public int CompareTo(Cell other)
        {
            return (firstRow < other.firstRow) ? -1
                : (firstRow > other.firstRow) ? 1
                : (firstColumn < other.firstColumn) ? -1
                : (firstColumn > other.firstColumn) ? 1
                : 0;
        }
    }

    class CellSpanGroup
    {
        List<Cell> m_cellList;
        public List<Cell> CellList
        {
            get { return m_cellList; }
        }

        public CellSpanGroup()
        {
            m_cellList = new List<Cell>();
        }

        /// <summary>
        /// Appends the area without checking it for duplicates or overlaps.
        /// </summary>
        public void AddCell(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            m_cellList.Add(new Cell(firstRow, firstColumn, lastRow, lastColumn));
        }

        /// <summary>
        /// Called to test if a cell is within a multicell, will tell
        /// Drawingplugin to not render these cells since they are
        /// already being rendered.
        /// </summary>
        /// <param name="rowIdx">row to be checked</param>
        /// <param name="columnIdx">column to be checked</param>
        public bool IsInMulticell(int rowIdx, int columnIdx)
        {
            // Areas are checked in insertion order. An area whose anchor equals the position
            // returns false at once, even if a later area covers it. For the area (1,1)-(2,3),
            // position (1,1) gives false, (2,2) gives true and (3,1) gives false.
            foreach (Cell cell in m_cellList)
            {
                if ((rowIdx == cell.firstRow) && (columnIdx == cell.firstColumn))
                    return false;
                if (rowIdx >= cell.firstRow && rowIdx <= cell.lastRow
                    && columnIdx >= cell.firstColumn && columnIdx <= cell.lastColumn)
                    return true;
                else
                    continue;
            }
            // An empty list, or a position that no area covers, gives false.
            return false;
        }
    }
}
