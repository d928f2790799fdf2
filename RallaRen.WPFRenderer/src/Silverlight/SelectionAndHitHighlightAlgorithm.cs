/*
 * Tracks mouse input on a page's visual element and builds a text selection between a pivot point
 * and the current pointer point. Each selected element gets a translucent rectangle on the page's
 * selection canvas, and hit highlights go on a separate highlight canvas. Mouse down starts or
 * keeps a Selection. Mouse move rebuilds the rectangles from the selectable elements hit-tested
 * under the two corners. Mouse up either finishes the selection and raises the text-selected
 * event, or, for a click without movement, looks for a hyperlink under the pointer.
 * GetPageTextAccurate and GetPageTextFast build the page text and fill m_textBlocksStartPoints,
 * the per-element character offsets that GetBoundingBoxesPairs and GetTextBlocksForTerm use to map
 * a text range back to blocks. GetSelectedText and its rotated counterpart read text back out of
 * the selection rectangles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

using RallaRen.DocumentConversion.Output.Highlighting;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// The PageObject's selection/highlight algorithm.
    /// </summary>
    internal class SelectionAndHitHighlightAlgorithm
    {
        /// <summary>
        /// Chooses the canvas that the private HighlightElement adds a rectangle to: Selection goes
        /// to SelectionCanvas and HitHighlight goes to HighlightCanvas.
        /// </summary>
        enum HighlightType
        {
            Selection,
            HitHighlight
        }
        /// <summary>
        /// Starts true, so the page counts as under the pointer until a MouseLeave is seen;
        /// MouseEnter sets it back to true.
        /// </summary>
        private bool m_isMouseOver = true;
        /// <summary>
        /// A horizontal (or, when rotated, vertical) gap between two blocks is read as a space when
        /// it exceeds this fraction of the width of a space in the next block's font.
        /// </summary>
        private static readonly float SPACE_TOLERANCE_COEF;
        private static readonly float EPSILON;
        /// <summary>
        /// Set to blue with alpha 100 in the static constructor. HighlightElement compares colors
        /// against it to decide whether the shared brush can be reused.
        /// </summary>
        private static readonly Color SelectionColor;
        /// <summary>
        /// One brush shared by every selection rectangle, so a selection pass does not allocate a
        /// brush per rectangle.
        /// </summary>
        private static readonly Brush SelectionColorBrush;
        /// <summary>
        /// Entry i holds the offset in the page text where SelectableElements[i] starts. It is
        /// rebuilt by GetPageTextAccurate and GetPageTextFast, and read when mapping a text range
        /// back to blocks.
        /// </summary>
        private int[] m_textBlocksStartPoints;
        private PageObject m_pageObject;
        /// <summary>
        /// Null means no press has started a selection. Otherwise its State moves from Null to
        /// Selecting on the first move, and to Done on release.
        /// </summary>
        private Selection m_selection;
        private int m_crtSelectIndex;
        /// <summary>
        /// Page-relative rectangles of the current selection, in the order they were drawn.
        /// OnMouseDown uses them to decide whether a press lands inside the selection.
        /// </summary>
        private List<Rect> m_selectedRectangles;
        /// <summary>
        /// Cleared on every press and set on every move, so OnMouseUp can tell a plain click from a
        /// drag.
        /// </summary>
        private bool m_mouseMoved;
        private bool m_isDraggingSelection;
        private bool m_isDraggingPage;
        private bool m_isLeftButtonDown;
        /// <summary>
        /// The rectangle last added by DrawRect, kept so the next call can take it off the canvas
        /// first.
        /// </summary>
        private Rectangle aux;
        /// <summary>
        /// The text block last added by PrintText, reused while it is still on the selection
        /// canvas.
        /// </summary>
        private TextBlock m_auxTextBlock;
        /// <summary>
        /// Cleared and refilled by GetBoundingBoxesPairs with the Text ids of the blocks a range
        /// touches; GetHighlightBoxes swaps in a fresh empty list afterwards.
        /// </summary>
        private List<int> m_selectedTextIds = new List<int>();

        /// <summary>
        /// Gets the text selection state.
        /// </summary>
        /// <value>The text selection state.</value>
        public SelectionState SelectionState
        {
            // Reports SelectionState.Null both when no Selection object exists and when one exists
            // but has not yet been moved into Selecting.
            get { return m_selection == null ? SelectionState.Null : m_selection.State; }
        }

        /// <summary>
        /// Gets a value indicating whether the mouse pointer is over the page.
        /// </summary>
        /// <value><c>true</c> if the mouse pointer is over the page; otherwise, <c>false</c>.</value>
        public bool IsMouseOver
        {
            get { return m_isMouseOver; }
        }

        /// <summary>
        /// Gets a value indicating whether the user is dragging the selected text.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the user is dragging the selected text; otherwise, <c>false</c>.
        /// </value>
        public bool IsDraggingSelection
        {
            get { return m_isDraggingSelection; }
        }

        /// <summary>
        /// Gets whether the application is dragging the page.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this the application its dragging the page; otherwise, <c>false</c>.
        /// </value>
        public bool IsDraggingPage
        {
            get { return m_isDraggingPage; }
        }

        /// <summary>
        /// Gets whether the left mouse button is down.
        /// </summary>
        /// <value>
        /// 	<c>true</c> the left mouse button is down; otherwise, <c>false</c>.
        /// </value>
        public bool IsLeftMouseButtonDown
        {
            get { return m_isLeftButtonDown; }
        }

        /// <summary>
        /// Initializes the <see cref="SelectionAndHitHighlightAlgorithm"/> class.
        /// </summary>
        static SelectionAndHitHighlightAlgorithm()
        {
            SPACE_TOLERANCE_COEF = 0.9f;
            EPSILON = 0.01f;
            SelectionColor = Colors.Blue;
            // Color is a value type, so this changes the alpha of the stored static field itself;
            // 100 out of 255 makes the blue translucent so text under it stays readable.
            SelectionColor.A = 100;
            // Built after the alpha change, so the shared brush carries the translucent color.
            SelectionColorBrush = new SolidColorBrush(SelectionColor);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectionAndHitHighlightAlgorithm"/> class.
        /// </summary>
        /// <param name="_pageObject">The _page object.</param>
        public SelectionAndHitHighlightAlgorithm(PageObject _pageObject)
        {
            // The page object supplies the visual element, both canvases, the selectable elements
            // and the rotation mode used by every other member.
            m_pageObject = _pageObject;
            m_selectedRectangles = new List<Rect>();
        }

        /// <summary>
        /// Only records that the pointer left; a selection or drag in progress is not touched here.
        /// </summary>
        private void VisualElement_MouseLeave(Object sender, MouseEventArgs e)
        {
            m_isMouseOver = false;
        }

        private void VisualElement_MouseEnter(Object sender, MouseEventArgs e)
        {
            m_isMouseOver = true;

            // Re-entering the page drops any drag flags that are still set, so dragging starts
            // over only after a new press.
            m_isDraggingSelection = false;
            m_isDraggingPage = false;
        }

        /// <summary>
        /// The location arrives relative to the page's visual element and is moved into root
        /// coordinates before hit-testing. A link under the pointer gives the hand cursor,
        /// otherwise a selectable element gives the I-beam, otherwise the arrow; a link wins over a
        /// selectable element when both are hit.
        /// </summary>
        private void UpdateCursor(Point location)
        {
            location = m_pageObject.VisualElement.TransformToVisual((Visual)Utils.GetVisualRoot(m_pageObject.VisualElement as FixedDocumentPage)).Transform(location);
            IEnumerable<UIElement> list = Utils.FindElementsInHostCoordinates(location, m_pageObject.VisualElement);

            bool isOverLink = false;
            bool isOverSelectableElement = false;
            // Links count only when the page has hyperlink subscribers; without them, linked
            // elements get the I-beam or the arrow like any other element.
            bool hyperlinkSubscricersExist = (m_pageObject.VisualElement as FixedDocumentPage).HaveHyperlinkSubscribers();
            foreach (UIElement element in list)
            {
                FrameworkElement frameworkElement = element as FrameworkElement;
                if (frameworkElement != null)
                {
                    if (hyperlinkSubscricersExist)
                    {
                        ElementInfo elementInfo = frameworkElement.Tag as ElementInfo;
                        if (elementInfo != null)
                        {
                            if (string.IsNullOrEmpty(elementInfo.GeneratingObject.Href) == false)
                            {
                                isOverLink = true;
                            }
                        }
                    }
                    // Checked for every element in the hit list, so one selectable element
                    // anywhere under the pointer is enough for the I-beam.
                    if (IsSelectableElement(frameworkElement))
                    {
                        isOverSelectableElement = true;
                    }
                }
            }
            m_pageObject.VisualElement.Cursor = isOverLink ? Cursors.Hand : (isOverSelectableElement ? Cursors.IBeam : Cursors.Arrow);
        }

        /// <summary>
        /// Draws a fixed 100 by 100 rectangle with the selection brush whose top-left corner is at
        /// (x, y) on the selection canvas. It removes the one drawn by the previous call first, so
        /// at most one such rectangle is on the canvas at a time.
        /// </summary>
        private void DrawRect(double x, double y)
        {
            Rectangle rectAux = new Rectangle();
            if (aux != null && m_pageObject.SelectionCanvas.Children.Contains(aux))
            {
                m_pageObject.SelectionCanvas.Children.Remove(aux);
            }

            aux = rectAux;
            Canvas.SetTop(rectAux, y);
            Canvas.SetLeft(rectAux, x);
            rectAux.Width = 100.0;
            rectAux.Height = 100.0;
            rectAux.HorizontalAlignment = HorizontalAlignment.Left;
            rectAux.VerticalAlignment = VerticalAlignment.Top;
            rectAux.Fill = SelectionColorBrush;
            m_pageObject.SelectionCanvas.Children.Add(rectAux);
        }

        /// <summary>
        /// Shows s at (10, 10) on the selection canvas. If the selection canvas was cleared since
        /// the last call, the old block is gone and a new one is created.
        /// </summary>
        private void PrintText(string s)
        {
            if (m_auxTextBlock != null && m_pageObject.SelectionCanvas.Children.Contains(m_auxTextBlock))
            {
                m_auxTextBlock.Text = s;
                return;
            }
            TextBlock blockAux = new TextBlock();
            m_auxTextBlock = blockAux;
            blockAux.Text = s;
            Canvas.SetLeft(blockAux, 10.0);
            Canvas.SetTop(blockAux, 10.0);
            m_pageObject.SelectionCanvas.Children.Add(blockAux);
        }

        private void OnMouseMove(Object sender, MouseEventArgs e)
        {
            // An ArgumentException raised while transforming or hit-testing is swallowed, so the
            // handler simply stops with whatever state it had already changed.
            try
            {
                // Set before anything else, so even a move that throws later counts as movement
                // for OnMouseUp.
                m_mouseMoved = true;
                Point point = e.GetPosition(m_pageObject.VisualElement);
                UpdateCursor(point);
                if (m_selection == null)
                {
                    // No press has created a selection, so a move only updates the cursor.
                    return;
                }
                if (m_selection.State == SelectionState.Null)
                {
                    // The first move after a press turns the pending selection into an active one;
                    // the next branch then handles this same move.
                    m_selection.State = SelectionState.Selecting;
                }
                if (m_selection.State == SelectionState.Selecting)
                {
                    m_selection.Current = e.GetPosition(m_pageObject.VisualElement);
                    // The selection is rebuilt from scratch on each move: the canvas and the
                    // rectangle list are emptied and PopulateSelection draws everything again from
                    // Pivot and the new Current.
                    m_pageObject.SelectionCanvas.Children.Clear();
                    m_selectedRectangles.Clear();
                    PopulateSelection();
                }
            }
            catch (ArgumentException)
            {
                //do nothing
            }
        }

        private void OnMouseUp(Object sender, MouseButtonEventArgs e)
        {
            // ArgumentException is swallowed here as in the other handlers.
            try
            {
                // The drag and button flags are cleared before any early return, so they reset on
                // every release, including when no selection exists.
                m_isDraggingSelection = false;
                m_isDraggingPage = false;
                m_isLeftButtonDown = false;

                if (m_selection == null)
                {
                    return;
                }
                // A release with no movement since the press is a click: the selection is thrown
                // away and the point is tested for a hyperlink.
                if (m_selection.State == SelectionState.Null || m_mouseMoved == false)
                {
                    m_pageObject.SelectionCanvas.Children.Clear();
                    m_selectedRectangles.Clear();

                    m_selection = null;

                    Point pg = e.GetPosition(m_pageObject.VisualElement);
                    // Moved into root coordinates, the same way UpdateCursor does, because the hit
                    // test works in those coordinates.
                    pg = m_pageObject.VisualElement.TransformToVisual((Visual)Utils.GetVisualRoot(m_pageObject.VisualElement as FixedDocumentPage)).Transform(pg);
                    IEnumerable<UIElement> list = Utils.FindElementsInHostCoordinates(pg, m_pageObject.VisualElement);

                    bool linkClicked = false;
                    bool isExternalLink = false;
                    string urlClicked = null;
                    // The loop does not stop at the first match, so when several elements under
                    // the point carry an Href, the last one in the hit list supplies the URL and
                    // target.
                    foreach (UIElement element in list)
                    {
                        FrameworkElement frameworkElement = element as FrameworkElement;
                        if (frameworkElement != null)
                        {
                            ElementInfo elementInfo = frameworkElement.Tag as ElementInfo;
                            if (elementInfo != null)
                            {
                                UIElementObject generatingObject = elementInfo.GeneratingObject;
                                if (string.IsNullOrEmpty(generatingObject.Href) == false)
                                {
                                    linkClicked = true;
                                    // Only the exact target string "external" marks an external
                                    // link; any other target, including null, counts as internal.
                                    isExternalLink = (generatingObject.HrefTarget == "external") ? true : false;
                                    urlClicked = generatingObject.Href;
                                }
                            }
                        }
                    }

                    //fire hyperlink click event
                    if (linkClicked)
                    {
                        // The original mouse arguments travel with the link data so handlers of
                        // the page's hyperlink event can inspect the click.
                        HyperlinkClickedEventArgs ex = new HyperlinkClickedEventArgs(e, isExternalLink, urlClicked);
                        ((FixedDocumentPage)m_pageObject.VisualElement).OnHyperlinkClicked(ex);
                    }
                }
                else
                {
                    // Only a selection that is still Selecting becomes Done and raises the
                    // text-selected event. A release over a finished selection, for example after
                    // dragging it, raises nothing.
                    if (m_selection.State == SelectionState.Selecting)
                    {
                        m_selection.State = SelectionState.Done;
                        //fire the event
                        ((FixedDocumentPage)m_pageObject.VisualElement).OnTextSelected(e);
                    }
                }
            }
            catch (ArgumentException)
            {
                //do nothing
            }
        }

        private void OnMouseDown(Object sender, MouseButtonEventArgs e)
        {
            // ArgumentException is swallowed as in the other handlers.
            try
            {
                // Movement is measured from this press; OnMouseMove sets the flag again.
                m_mouseMoved = false;
                m_isLeftButtonDown = true;

                // Set when the press lands inside any of the current selection rectangles. Edges
                // count as inside, so a press exactly on a border hits.
                bool pointWithinSelection = false;
                foreach (Rect rect in m_selectedRectangles)
                {
                    if ((rect.X <= e.GetPosition(m_pageObject.VisualElement).X) &&
                        (e.GetPosition(m_pageObject.VisualElement).X <= (rect.X + rect.Width)) &&
                        (rect.Y <= e.GetPosition(m_pageObject.VisualElement).Y) &&
                        (e.GetPosition(m_pageObject.VisualElement).Y <= (rect.Y + rect.Height)))
                    {
                        pointWithinSelection = true;
                    }
                }

                // Every press starts as a page drag; it only becomes a selection drag when it
                // lands inside a finished selection.
                m_isDraggingSelection = false;
                m_isDraggingPage = true;
                // A new selection starts when there is none, or when a finished selection is
                // pressed outside its rectangles. A press inside a finished selection starts
                // dragging it. A selection still Null or Selecting is left as it is.
                if ((m_selection == null) ||
                     ((m_selection != null) &&
                     (m_selection.State == SelectionState.Done) &&
                       (pointWithinSelection == false)))
                {
                    m_pageObject.SelectionCanvas.Children.Clear();
                    m_selectedRectangles.Clear();
                    // Focus goes to the page's FocusTextBox before the new selection is created
                    // from the press point.
                    m_pageObject.FocusTextBox.Focus();
                    m_selection = new Selection(e.GetPosition(m_pageObject.VisualElement));
                }
                else if ((m_selection != null) &&
                         (m_selection.State == SelectionState.Done) &&
                         (pointWithinSelection == true))
                {
                    m_isDraggingSelection = true;
                }
            }
            catch (ArgumentException)
            {
                //do nothing
            }
        }

        /// <summary>
        /// Orders Pivot and Current into start and end with IsForwardSelection, then hit-tests both
        /// points. When a corner lies over empty space it falls back to a band search. Once both
        /// ends are found, every element whose SelectionIndex lies between the two gets a rectangle
        /// through AddSelectionRectangle. It expects m_selection to be set and the canvas and
        /// rectangle list to be empty.
        /// </summary>
        private void PopulateSelection()
        {
            Point topLeft = IsForwardSelection ? m_selection.Pivot : m_selection.Current;
            Point bottomRight = IsForwardSelection ? m_selection.Current : m_selection.Pivot;

            Point topLeftExtended = topLeft;
            Point bottomRightExtended = bottomRight;

            // The extended points stretch the two corners across the whole page width on an
            // unrotated page, or the whole height otherwise. For example, corners (120,40) and
            // (300,90) on a page 600 wide give a band from (0,40) to (600,90) for the fallback
            // search.
            if (m_pageObject.RotateMode == RotateMode.R0)
            {
                topLeftExtended.X = 0.0;
                bottomRightExtended.X = m_pageObject.VisualElement.Width;
            }
            else
            {
                topLeftExtended.Y = 0.0;
                bottomRightExtended.Y = m_pageObject.VisualElement.Height;
            }

            // The hit test works in root coordinates, so all four points go through the same
            // transform from the selection canvas.
            GeneralTransform transform = m_pageObject.SelectionCanvas.TransformToVisual((Visual)Utils.GetVisualRoot(m_pageObject.VisualElement as FixedDocumentPage));
            topLeft = transform.Transform(topLeft);
            bottomRight = transform.Transform(bottomRight);
            topLeftExtended = transform.Transform(topLeftExtended);
            bottomRightExtended = transform.Transform(bottomRightExtended);
            // A new ScaleTransform has ScaleX and ScaleY of 1, so these four calls leave the
            // points unchanged.
            ScaleTransform scaleTransform = new ScaleTransform();
            topLeft = scaleTransform.Transform(topLeft);
            bottomRight = scaleTransform.Transform(bottomRight);
            topLeftExtended = scaleTransform.Transform(topLeftExtended);
            bottomRightExtended = scaleTransform.Transform(bottomRightExtended);
            IEnumerable<UIElement> elementsAtTopLeft = Utils.FindElementsInHostCoordinates(topLeft, m_pageObject.VisualElement);
            IEnumerable<UIElement> elementsAtBottomRight = Utils.FindElementsInHostCoordinates(bottomRight, m_pageObject.VisualElement);

            // Among overlapping selectable elements under the start point, the one with the
            // highest index wins.
            int maxIndexFound = int.MinValue;
            FrameworkElement selectedElementForTopLeft = null;
            foreach (UIElement element in elementsAtTopLeft)
            {
                if (IsSelectableElement(element as FrameworkElement))
                {
                    // The direct cast is safe only because IsSelectableElement has just checked
                    // that the Tag's type is exactly SelectableElementInfo.
                    SelectableElementInfo elementInfo = (SelectableElementInfo)((FrameworkElement)element).Tag;
                    if (elementInfo.SelectionIndex > maxIndexFound)
                    {
                        maxIndexFound = elementInfo.SelectionIndex;
                        selectedElementForTopLeft = element as FrameworkElement;
                    }
                }
            }

            // Under the end point the lowest index wins, so overlapping elements at either corner
            // narrow the selection rather than widen it.
            int minIndexFound = int.MaxValue;

            FrameworkElement selectedElementForBottomRight = null;
            foreach (UIElement element in elementsAtBottomRight)
            {
                if (IsSelectableElement(element as FrameworkElement))
                {
                    SelectableElementInfo elementInfo = (SelectableElementInfo)((FrameworkElement)element).Tag;

                    if (elementInfo.SelectionIndex < minIndexFound)
                    {
                        minIndexFound = elementInfo.SelectionIndex;
                        selectedElementForBottomRight = element as FrameworkElement;
                    }
                }
            }

            // At least one corner is over empty space, so the band between the extended points is
            // searched instead, which covers whole lines the drag touches.
            if (selectedElementForTopLeft == null || selectedElementForBottomRight == null)
            {
                Rect hitTestBox = new Rect(topLeftExtended, bottomRightExtended);
                // A zero-sized box would hit nothing. On an unrotated page the height is zero when
                // Pivot and Current share a Y, so each side is widened to at least 1.
                if (hitTestBox.Width == 0)
                    hitTestBox.Width = 1;
                if (hitTestBox.Height == 0)
                    hitTestBox.Height = 1;
                List<UIElement> elementsInHitTestBox = Utils.FindElementsInHostCoordinates(hitTestBox, m_pageObject.VisualElement);

                bool findForwardSelectionElement = (selectedElementForTopLeft == null);
                bool findBackwardSelectionElement = (selectedElementForBottomRight == null);

                minIndexFound = int.MaxValue;
                maxIndexFound = int.MinValue;
                foreach (UIElement element in elementsInHitTestBox)
                {
                    if (IsSelectableElement(element as FrameworkElement))
                    {
                        SelectableElementInfo elementInfo = (SelectableElementInfo)((FrameworkElement)element).Tag;

                        // A missing start takes the lowest index found in the band and a missing
                        // end takes the highest. Only the missing end is replaced; an end found by
                        // the corner hit test is kept.
                        if (findForwardSelectionElement && (elementInfo.SelectionIndex < minIndexFound))
                        {
                            minIndexFound = elementInfo.SelectionIndex;
                            selectedElementForTopLeft = element as FrameworkElement;
                        }

                        if (findBackwardSelectionElement && (elementInfo.SelectionIndex > maxIndexFound))
                        {
                            maxIndexFound = elementInfo.SelectionIndex;
                            selectedElementForBottomRight = element as FrameworkElement;
                        }
                    }
                }
            }

            if (selectedElementForTopLeft == null || selectedElementForBottomRight == null)
            {
                // Nothing selectable was found even in the band, so the canvas stays empty for
                // this move.
                return;
            }

            SelectableElementInfo elementInfoTopLeft = (SelectableElementInfo)selectedElementForTopLeft.Tag;
            SelectableElementInfo elementInfoBottomRight = (SelectableElementInfo)selectedElementForBottomRight.Tag;

            // SelectionIndex is used directly as a position in SelectableElements. When the start
            // element's index is larger than the end's, for example 7 and 3, elements 3 to 7 are
            // drawn with reversed set to true, so GetSelectionRectangleForText swaps its corner
            // points.
            if (elementInfoTopLeft.SelectionIndex <= elementInfoBottomRight.SelectionIndex)
            {
                for (int i = elementInfoTopLeft.SelectionIndex; i <= elementInfoBottomRight.SelectionIndex; i++)
                {
                    AddSelectionRectangle(
                        m_pageObject.SelectableElements[i],
                        i == elementInfoTopLeft.SelectionIndex,
                        i == elementInfoBottomRight.SelectionIndex,
                        false);
                }
            }
            else
            {
                for (int i = elementInfoBottomRight.SelectionIndex; i <= elementInfoTopLeft.SelectionIndex; i++)
                {
                    AddSelectionRectangle(
                        m_pageObject.SelectableElements[i],
                        i == elementInfoBottomRight.SelectionIndex,
                        i == elementInfoTopLeft.SelectionIndex,
                        true);
                }
            }
        }

        /// <summary>
        /// On an unrotated page, the selection is forward when Current is lower than Pivot, or on
        /// the same Y and further right. On a rotated page, X decides first and an equal X falls
        /// back to Y, where a smaller Current.Y counts as forward. For example, Pivot (50,100) and
        /// Current (20,140) unrotated is forward even though Current is to the left. The caller
        /// must ensure m_selection is not null.
        /// </summary>
        private bool IsForwardSelection
        {
            get
            {
                if (m_pageObject.RotateMode == RotateMode.R0)
                {
                    return m_selection.Pivot.Y != m_selection.Current.Y ?
                            m_selection.Pivot.Y < m_selection.Current.Y :
                            m_selection.Pivot.X < m_selection.Current.X;
                }
                else
                {
                    return m_selection.Pivot.X != m_selection.Current.X ?
                            m_selection.Pivot.X < m_selection.Current.X :
                            m_selection.Pivot.Y > m_selection.Current.Y;
                }
            }
        }

        /// <summary>
        /// Text blocks get a rectangle trimmed to the selected characters; other elements get their
        /// drawing bounds. The rectangle is drawn with the selection color and is tagged with the
        /// element, which is what GetSelectedText later reads.
        /// </summary>
        private void AddSelectionRectangle(FrameworkElement element, bool isFirst, bool isLast, bool reversed)
        {
            Rect rect = new Rect();

            if (element is TextBlock)
            {
                rect = GetSelectionRectangleForText(element as TextBlock, isFirst, isLast, reversed);
            }
            else
            {
                rect = GetSelectionRectangleForElement(element);
            }
            HighlightElement(element, rect, SelectionColor, HighlightType.Selection);

            // Recorded so OnMouseDown can test whether a later press falls inside the selection.
            m_selectedRectangles.Add(rect);
        }

        /// <summary>
        /// Starts from the block's full page-relative rectangle and trims only the ends of the
        /// selection; blocks in the middle stay whole. Corners are first snapped to character
        /// boundaries. An edge moves only if the block's rectangle contains that corner point, so a
        /// corner lying above or beside the block leaves that side untouched.
        /// </summary>
        private Rect GetSelectionRectangleForText(TextBlock textBlock, bool isFirst, bool isLast, bool reversed)
        {
            Point selectionTopLeft = IsForwardSelection ? m_selection.Pivot : m_selection.Current;
            Point selectionBottomRight = IsForwardSelection ? m_selection.Current : m_selection.Pivot;
            // For a reversed span, the corner belonging to the lower-index block must act as the
            // start, so the two points are swapped.
            if (reversed)
            {
                Point pAux = selectionTopLeft;
                selectionTopLeft = selectionBottomRight;
                selectionBottomRight = pAux;
            }
            Rect rect2 = Utils.GetRelativeRect(textBlock, m_pageObject.VisualElement as FixedDocumentPage);

            // When one block holds the whole selection, both sides are trimmed. For example, a
            // block at X=100 with width 80 and snapped corners at 120 and 150 first becomes X=120
            // with width 60, then width 30, covering 120 to 150.
            if (isFirst && isLast)
            {
                SnapToCharWidthInTextBlock(ref selectionTopLeft, textBlock);
                SnapToCharWidthInTextBlock(ref selectionBottomRight, textBlock);
                if (m_pageObject.RotateMode == RotateMode.R0)
                {
                    Point pleft = (selectionTopLeft.X < selectionBottomRight.X) ? selectionTopLeft : selectionBottomRight;
                    Point pright = (selectionTopLeft.X < selectionBottomRight.X) ? selectionBottomRight : selectionTopLeft;

                    if ((rect2.Contains(pleft)))
                    {
                        rect2.Width = Math.Max(0, rect2.X + rect2.Width - pleft.X);
                        rect2.X = pleft.X;
                    }

                    if ((rect2.Contains(pright)))
                    {
                        rect2.Width = Math.Max(0, pright.X - rect2.X);
                    }
                }
                else
                {
                    Point pup = (selectionTopLeft.Y < selectionBottomRight.Y) ? selectionTopLeft : selectionBottomRight;
                    Point pdown = (selectionTopLeft.Y < selectionBottomRight.Y) ? selectionBottomRight : selectionTopLeft;
                    if ((rect2.Contains(pup)))
                    {
                        rect2.Height = Math.Max(0, rect2.Y + rect2.Height - pup.Y);
                        rect2.Y = pup.Y;
                    }

                    if ((rect2.Contains(pdown)))
                    {
                        rect2.Height = Math.Max(0, pdown.Y - rect2.Y);
                    }
                }
            }
            else if (isFirst && rect2.Contains(selectionTopLeft))
            {
                SnapToCharWidthInTextBlock(ref selectionTopLeft, textBlock);
                if (m_pageObject.RotateMode == RotateMode.R0)
                {
                    rect2.Width = Math.Max(0, rect2.X + rect2.Width - selectionTopLeft.X);
                    rect2.X = selectionTopLeft.X;
                }
                else
                {
                    // On a rotated page the block keeps the span from its top edge down to the
                    // start point.
                    rect2.Height = Math.Max(0, selectionTopLeft.Y - rect2.Y);
                }
            }
            else if (isLast && rect2.Contains(selectionBottomRight))
            {
                SnapToCharWidthInTextBlock(ref selectionBottomRight, textBlock);

                if (m_pageObject.RotateMode == RotateMode.R0)
                {
                    rect2.Width = Math.Max(0, selectionBottomRight.X - rect2.X);
                }
                else
                {
                    rect2.Height = Math.Max(0, rect2.Y + rect2.Height - selectionBottomRight.Y);
                    rect2.Y = selectionBottomRight.Y;
                }
            }
            return rect2;
        }

        /// <summary>
        /// The position comes from the element's own page rectangle. The size comes from the
        /// DrawingObject's transform applied to its first child: the image's actual size or the
        /// path geometry's bounds. An element whose info is not a DrawingObject, or has no
        /// children, yields an empty Rect. Other first-child types, or a Tag that is not
        /// SelectableElementInfo, fall back to the element's rectangle.
        /// </summary>
        private Rect GetSelectionRectangleForElement(FrameworkElement element)
        {
            Rect rect = Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);

            SelectableElementInfo elementInfo = element.Tag as SelectableElementInfo;
            if (elementInfo != null)
            {
                DrawingObject drawingObj = elementInfo.GeneratingObject as DrawingObject;
                UIElementObject firstChild;
                if (drawingObj == null || drawingObj.Children.Count == 0)
                    return new Rect();
                firstChild = drawingObj.Children[0];

                if (firstChild is SilverlightImage)
                {
                    //the image has an inverse transform so we have to follow the same procedure and invert it again
                    Rect initalRect = new Rect(0, 0, firstChild.VisualElement.ActualWidth, firstChild.VisualElement.ActualHeight);
                    Rect _r = drawingObj.Transform.TransformBounds(initalRect);
                    // TransformBounds can shift the origin, so only the transformed size is kept
                    // and it is placed at the element's position.
                    _r.X = rect.X;
                    _r.Y = rect.Y;
                    return _r;
                }
                else if (firstChild is SilverlightPath)
                {
                    Rect initalRect = new Rect(0, 0,((SilverlightPath)firstChild).PathGeometry.Bounds.Width, ((SilverlightPath)firstChild).PathGeometry.Bounds.Height);
                    Rect _r = drawingObj.Transform.TransformBounds(initalRect);
                    _r.X = rect.X;
                    _r.Y = rect.Y;
                    return _r;
                }
            }

            return rect;
        }

        /// <summary>
        /// Creates one Rectangle covering rectToHighlight and tags it with the element.
        /// RemoveHighlight, the public HighlightElement and GetSelectedText find rectangles through
        /// that tag.
        /// </summary>
        private void HighlightElement(FrameworkElement element, Rect rectToHighlight, Color color, HighlightType type)
        {
            Rectangle rect = new Rectangle();

            Canvas.SetTop(rect, rectToHighlight.Y);
            Canvas.SetLeft(rect, rectToHighlight.X);
            rect.Width = rectToHighlight.Width;
            rect.Height = rectToHighlight.Height;
            rect.HorizontalAlignment = HorizontalAlignment.Left;
            rect.VerticalAlignment = VerticalAlignment.Top;
            rect.Tag = element;
            // Color equality compares all four channels, so only the exact translucent selection
            // blue reuses the shared brush; any other color gets a new brush.
            rect.Fill = (color == SelectionColor) ? SelectionColorBrush : new SolidColorBrush(color);
            switch (type)
            {
                case HighlightType.Selection:
                    m_pageObject.SelectionCanvas.Children.Add(rect);
                    break;

                case HighlightType.HitHighlight:
                    m_pageObject.HighlightCanvas.Children.Add(rect);
                    break;
            }
        }

        /// <summary>
        /// Removes the highlight.
        /// </summary>
        /// <param name="element">The element.</param>
        public void RemoveHighlight(FrameworkElement element)
        {
            // Matching rectangles are collapsed rather than removed, so the public
            // HighlightElement can make them visible again. Every child of the highlight canvas is
            // cast to Rectangle, and all rectangles tagged with the element are collapsed.
            foreach (Rectangle rect in m_pageObject.HighlightCanvas.Children)
            {
                if (rect.Tag.Equals(element))
                {
                    rect.Visibility = Visibility.Collapsed; 
                }
            }
        }

        /// <summary>
        /// Highlights the element.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="color">The color.</param>
        public void HighlightElement(FrameworkElement element, Color color)
        {
            // Shows the first existing rectangle tagged with the element and returns, keeping that
            // rectangle's original fill, so color is used only when a new rectangle is created
            // over the element's full bounds.
            foreach (Rectangle rect in m_pageObject.HighlightCanvas.Children)
            {
                if (rect.Tag != null && rect.Tag.Equals(element))
                {
                    rect.Visibility = Visibility.Visible;
                    return;
                }
            }
            Rect rect1 = Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);
            HighlightElement(element, rect1, color, HighlightType.HitHighlight);
        }

        /// <summary>
        /// Snaps to char width in text block.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <param name="textBlock">The text block.</param>
        public void SnapToCharWidthInTextBlock(ref Point point, TextBlock textBlock)
        {
            // Grows a probe text one character at a time, measuring the prefix width scaled by the
            // block's ScaleX. It stops once the prefix reaches past the point, then snaps the
            // point to the nearer of the last two character boundaries. For example, with
            // boundaries 0, 8 and 16 from rect.X=100, X=111 stops at 116 with 108 before it; the
            // midpoint is 112, so X becomes 108. Unrotated pages measure from the left edge,
            // rotated ones from the bottom edge upward.
            TextBlock probeBlock = new TextBlock();
            probeBlock.FontSize = textBlock.FontSize;
            probeBlock.FontFamily = textBlock.FontFamily;
            probeBlock.FontWeight = textBlock.FontWeight;
            probeBlock.FontStyle = textBlock.FontStyle;

            probeBlock.Text = string.Empty;
            // The block's Tag must be a SelectableElementInfo whose generating object is a Text;
            // the cast has no fallback.
            double scaleX = ((Text)((SelectableElementInfo)textBlock.Tag).GeneratingObject).ScaleTransform.ScaleX;
            Rect rect = Utils.GetRelativeRect(textBlock, m_pageObject.VisualElement as FixedDocumentPage);
            // The line height is the rectangle's height on an unrotated page and its width on a
            // rotated one, since the text is turned on its side.
            double lineHeight = (m_pageObject.RotateMode == RotateMode.R0) ? rect.Height : rect.Width;
            double offsetAfter = probeBlock.ActualWidth * scaleX;

            int charactersCount = 0;
            double offsetBefore = offsetAfter;

            // If the point lies beyond the whole text, the loop ends with every character measured
            // and the snap lands on the last or second-to-last boundary.
            while (charactersCount != textBlock.Text.Length)
            {
                if (m_pageObject.RotateMode == RotateMode.R0)
                {
                    if (point.X <= rect.X + offsetAfter)
                        break;
                }
                else
                {
                    if (point.Y >= rect.Y + rect.Height - offsetAfter)
                        break;
                }
                probeBlock.Text += textBlock.Text[charactersCount];
                // Arrange forces a layout pass so ActualWidth and ActualHeight reflect the newly
                // added character.
                probeBlock.Arrange(default(Rect));
                offsetBefore = offsetAfter;
                offsetAfter = probeBlock.ActualWidth * scaleX;
                // The probe is measured at the block's font size, but the block on the page can be
                // drawn at another height. The offset is scaled by the ratio of the two heights;
                // for example, a line height of 20 against a probe height of 10 doubles it.
                if (lineHeight != probeBlock.ActualHeight)
                    offsetAfter = offsetAfter * (lineHeight / probeBlock.ActualHeight);
                charactersCount++;
            }
            if (m_pageObject.RotateMode == RotateMode.R0)
            {
                // Points before the midpoint of the last character go to its left boundary and the
                // rest go to its right boundary.
                point.X = point.X < rect.X + 0.5 * (offsetBefore + offsetAfter) ? rect.X + offsetBefore : rect.X + offsetAfter;
            }
            else
            {
                point.Y = point.Y > rect.Y + rect.Height - 0.5 * (offsetBefore + offsetAfter) ? rect.Y + rect.Height - offsetBefore : rect.Y + rect.Height - offsetAfter;
            }
        }

        /// <summary>
        /// Gets the width of the char in text block.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <param name="textBlock">The text block.</param>
        /// <returns>The width of char.</returns>
        public double GetCharWidthInTextBlock(Char c, TextBlock textBlock)
        {
            // Measures a single character in the block's font and scales its width by the ratio of
            // the block's line height (height unrotated, width rotated) to the probe's height. For
            // example, a probe 5 wide and 10 high in a block 15 high gives 7.5.
            TextBlock probeBlock = new TextBlock();
            probeBlock.FontSize = textBlock.FontSize;
            probeBlock.FontFamily = textBlock.FontFamily;
            probeBlock.FontWeight = textBlock.FontWeight;
            probeBlock.FontStyle = textBlock.FontStyle;

            probeBlock.Text = c.ToString();
            probeBlock.Arrange(default(Rect));
            double scaleX = ((Text)((SelectableElementInfo)textBlock.Tag).GeneratingObject).ScaleTransform.ScaleX;
            Rect rect = Utils.GetRelativeRect(textBlock, m_pageObject.VisualElement as FixedDocumentPage);
            double Charwidth = probeBlock.ActualWidth;
            if (m_pageObject.RotateMode == RotateMode.R0)
            {
                if (rect.Height != probeBlock.ActualHeight)
                {
                    Charwidth *= rect.Height / probeBlock.ActualHeight;
                }
            }
            else
            {
                if (rect.Width != probeBlock.ActualHeight)
                {
                    Charwidth *= rect.Width / probeBlock.ActualHeight;
                }
            }
            return Charwidth;
        }

        /// <summary>
        /// Highlights a range within a text block.
        /// </summary>
        /// <param name="selectableObject"></param>
        /// <param name="startPosition"></param>
        /// <param name="length"></param>
        /// <param name="color"></param>
        public void Highlight(ISelectable selectableObject, int startPosition, int length, Color color)
        {
            // A text block gets a rectangle around just the characters from startPosition for
            // length characters; any other element is highlighted whole. A new rectangle is added
            // on every call, without looking for an existing one.
            FrameworkElement visualTextBlock = selectableObject.VisualElement;
            Rect rect1 = visualTextBlock is TextBlock
                             ? Utils.GetRelativeRect((TextBlock)visualTextBlock, startPosition, length, m_pageObject.VisualElement as FixedDocumentPage)
                             : Utils.GetRelativeRect(visualTextBlock, m_pageObject.VisualElement as FixedDocumentPage);

            HighlightElement(visualTextBlock, rect1, color, HighlightType.HitHighlight);
        }

        /// <summary>
        /// Maps the page-text range [startIndex, startIndex+length) to one rectangle per block it
        /// touches. It first finds the last block whose start offset is at most startIndex, then
        /// takes characters from the start of each following block until the range is used up. For
        /// example, with starts [0,10,25], a block 1 of length 14, startIndex 20 and length 8: 4
        /// characters from offset 10 of block 1, then 4 from the start of block 2.
        /// </summary>
        private List<KeyValuePair<Rect, FrameworkElement>> GetBoundingBoxesPairs(int startIndex, int length)
        {
            List<KeyValuePair<Rect, FrameworkElement>> boundingBoxes = new List<KeyValuePair<Rect, FrameworkElement>>();

            int crtTextBlockIndex = 0;
            int charsOutOfBounds = 0;
            // The start-offset table must exist before the search, so the page text is made
            // available first.
            m_pageObject.EnsurePageText();
            m_selectedTextIds.Clear();

            do
            {
                // The length is read through a TextBlock cast, so each element the walk visits is
                // expected to be a TextBlock.
                FrameworkElement element = m_pageObject.SelectableElements[crtTextBlockIndex];
                int len = ((TextBlock)element).Text.Length;

                if (charsOutOfBounds == 0)
                {
                    bool changedBlock = false;
                    // A linear scan from block 0; it runs only on the first pass, while nothing
                    // has spilled over yet.
                    while (crtTextBlockIndex < m_textBlocksStartPoints.Length - 1 && m_textBlocksStartPoints[crtTextBlockIndex + 1] <= startIndex)
                    {
                        crtTextBlockIndex++;
                        changedBlock = true;
                    }
                    if (changedBlock) // update only if we're on a different block
                    {
                        element = m_pageObject.SelectableElements[crtTextBlockIndex];
                        len = ((TextBlock)element).Text.Length;
                    }

                    int precedentLen = startIndex - m_textBlocksStartPoints[crtTextBlockIndex];
                    // A positive value counts the characters of the range that lie past the end of
                    // this block and must be taken from the blocks that follow.
                    charsOutOfBounds = precedentLen + length - len;
                    int partialLen = 0;
                    if (charsOutOfBounds > 0)
                    {
                        partialLen = length - charsOutOfBounds;
                    }
                    else
                    {
                        partialLen = length;
                        charsOutOfBounds = 0;
                    }

                    Rect rect1 = element is TextBlock
                             ? Utils.GetRelativeRect((TextBlock)element, precedentLen, partialLen, m_pageObject.VisualElement as FixedDocumentPage)
                             : Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);

                    boundingBoxes.Add(new KeyValuePair<Rect, FrameworkElement>(rect1, element));

                    Text t = m_pageObject.SelectableObjects[crtTextBlockIndex] as Text;
                    if (t != null)
                    {
                        // m_selectedTextIds records the text ids of the rectangles built by the
                        // latest call.
                        m_selectedTextIds.Add(t.Id);
                    }
                }
                else if (charsOutOfBounds > 0)
                {
                    Rect rect1;
                    // A following block shorter than what remains is covered whole and the rest
                    // carries on; otherwise only the remaining characters at its start are covered
                    // and the loop ends.
                    if (len < charsOutOfBounds)
                    {
                        rect1 = element is TextBlock
                             ? Utils.GetRelativeRect((TextBlock)element, 0, len, m_pageObject.VisualElement as FixedDocumentPage)
                             : Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);
                        charsOutOfBounds -= len;
                    }
                    else
                    {
                        rect1 = element is TextBlock
                             ? Utils.GetRelativeRect((TextBlock)element, 0, charsOutOfBounds, m_pageObject.VisualElement as FixedDocumentPage)
                             : Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);
                        charsOutOfBounds = 0;
                    }

                    boundingBoxes.Add(new KeyValuePair<Rect, FrameworkElement>(rect1, element));

                    Text t = m_pageObject.SelectableObjects[crtTextBlockIndex] as Text;
                    if (t != null)
                    {
                        m_selectedTextIds.Add(t.Id);
                    }
                }
                crtTextBlockIndex++;
            }
            while (charsOutOfBounds > 0);

            return boundingBoxes;
        }

        /// <summary>
        /// Walks blocks the same way as GetBoundingBoxesPairs but returns block index, offset and
        /// count instead of rectangles, and leaves m_selectedTextIds alone. A block containing "- "
        /// adds one character to the count: for the starting block only when it lies past block 0,
        /// and for each following block once, however many such pairs it holds.
        /// </summary>
        public List<TermTextBlockInfo> GetTextBlocksForTerm(int startIndex, int length)
        {
            List<TermTextBlockInfo> blocks = new List<TermTextBlockInfo>();

            int crtTextBlockIndex = 0;
            int charsOutOfBounds = 0;
            m_pageObject.EnsurePageText();

            do
            {
                FrameworkElement element = m_pageObject.SelectableElements[crtTextBlockIndex];
                int len = ((TextBlock)element).Text.Length;

                if (charsOutOfBounds == 0)
                {
                    bool changedBlock = false;
                    while (crtTextBlockIndex < m_textBlocksStartPoints.Length - 1 && m_textBlocksStartPoints[crtTextBlockIndex + 1] <= startIndex)
                    {
                        crtTextBlockIndex++;
                        changedBlock = true;
                    }
                    if (changedBlock) // update only if we're on a different block
                    {
                        element = m_pageObject.SelectableElements[crtTextBlockIndex];
                        len = ((TextBlock)element).Text.Length;
                        if (((TextBlock)element).Text.Contains("- "))
                            length++;
                    }

                    int precedentLen = startIndex - m_textBlocksStartPoints[crtTextBlockIndex];
                    charsOutOfBounds = precedentLen + length - len;
                    int partialLen = 0;
                    if (charsOutOfBounds > 0)
                    {
                        partialLen = length - charsOutOfBounds;
                    }
                    else
                    {
                        partialLen = length;
                        charsOutOfBounds = 0;
                    }

                    blocks.Add(new TermTextBlockInfo(crtTextBlockIndex, precedentLen, partialLen));
                }
                else if (charsOutOfBounds > 0)
                {
                    if (((TextBlock)element).Text.Contains("- "))
                        charsOutOfBounds++;

                    if (len < charsOutOfBounds)
                    {
                        blocks.Add(new TermTextBlockInfo(crtTextBlockIndex, 0, len));
                        charsOutOfBounds -= len;
                    }
                    else
                    {
                        blocks.Add(new TermTextBlockInfo(crtTextBlockIndex, 0, charsOutOfBounds));
                        charsOutOfBounds = 0;
                    }
                }
                crtTextBlockIndex++;
            }
            while (charsOutOfBounds > 0);

            return blocks;
        }

        /// <summary>
        /// Gets the bounding boxes.
        /// </summary>
        /// <param name="startIndex">The start index.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public List<Rect> GetBoundingBoxes(int startIndex, int length)
        {
            // Keeps only the rectangles, in block order. m_selectedTextIds stays filled by this
            // call.
            List<Rect> boundingBoxes = new List<Rect>();
            List<KeyValuePair<Rect, FrameworkElement>> boundingBoxById = GetBoundingBoxesPairs(startIndex, length);

            foreach (KeyValuePair<Rect, FrameworkElement> pair in boundingBoxById)
            {
                Rect rect1 = pair.Key;
                boundingBoxes.Add(rect1);
            }

            return boundingBoxes;
        }

        /// <summary>
        /// Gets the hit highlight boxes.
        /// </summary>
        /// <param name="startIndex">The start index.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public Dictionary<int, Rect> GetHighlightBoxes(int startIndex, int length)
        {
            // Keys each rectangle by the Id of its own Text object; pieces whose element has no
            // Text are left out. Dictionary.Add throws when the same id arrives twice.
            Dictionary<int, Rect> boundingBoxes = new Dictionary<int, Rect>();
            List<KeyValuePair<Rect, FrameworkElement>> boundingBoxById = GetBoundingBoxesPairs(startIndex, length);
            foreach (KeyValuePair<Rect, FrameworkElement> pair in boundingBoxById)
            {
                Rect rect1 = pair.Key;
                // Each rectangle takes its id from the text object of its own element.
                SelectableElementInfo info = pair.Value.Tag as SelectableElementInfo;
                Text t = info == null ? null : info.GeneratingObject as Text;
                if (t != null)
                {
                    boundingBoxes.Add(t.Id, rect1);
                }
            }
            m_selectedTextIds = new List<int>();
            return boundingBoxes;
        }

        /// <summary>
        /// Highlights a range of ranges. Method is accurate on page rotattion changes.
        /// </summary>
        /// <param name="startIndex">Index of the start.</param>
        /// <param name="length">The length.</param>
        /// <param name="color">The color.</param>
        public void HighlightRange(int startIndex, int length, Color color)
        {
            // Adds one hit-highlight rectangle per block piece, tagged with that block's element,
            // so RemoveHighlight and the public HighlightElement can find them by element.
            List<KeyValuePair<Rect, FrameworkElement>> boundingBoxes = GetBoundingBoxesPairs(startIndex, length);
            foreach (KeyValuePair<Rect, FrameworkElement> pair in boundingBoxes)
            {
                HighlightElement(pair.Value, pair.Key, color, HighlightType.HitHighlight);
            }
        }

        /// <summary>
        /// Clears the highlight rectangles with the specified color.
        /// </summary>
        /// <param name="color">The color.</param>
        public void ClearHighlight(Color color)
        {
            // Every child is cast to a Rectangle with a SolidColorBrush fill. After RemoveAt, i
            // steps back so the child that moves into slot i is checked as well. The comparison
            // includes alpha.
            for (int i = 0; i != m_pageObject.HighlightCanvas.Children.Count; i++)
            {
                if (((SolidColorBrush)((Rectangle)m_pageObject.HighlightCanvas.Children[i]).Fill).Color == color)
                {
                    m_pageObject.HighlightCanvas.Children.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Clears the highlight on an FrameworkElement.
        /// </summary>
        /// <param name="element">The element.</param>
        public void ClearHighlight(FrameworkElement element)
        {
        }

        /// <summary>
        /// Clears all the highlight from selection.
        /// </summary>
        public void ClearHighlight()
        {
            // Only hit highlights go; the selection canvas is untouched.
            m_pageObject.HighlightCanvas.Children.Clear();
        }

        /// <summary>
        /// It greps the text enclosed in the select canvas;
        /// The page must not be rotated
        /// </summary>
        /// <returns>The selected text.</returns>
        internal string GetSelectedText()
        {
            // Walks the selection rectangles in canvas order, which is ascending element index,
            // and reads the tagged TextBlocks. A rectangle as wide as its block contributes the
            // whole text; a narrower one contributes only characters whose centre falls inside it.
            // Separators are added between blocks.
            String ret = "";
            // Starting at MaxValue means no gap test can succeed before a first block has set a
            // real right edge.
            double lastMax = double.MaxValue;
            UIElementObject lastParagraph = null;
            foreach (Rectangle rect in m_pageObject.SelectionCanvas.Children)
            {
                Object o = rect.Tag;
                if (o.GetType() == typeof(TextBlock))
                {
                    TextBlock toAdd = (TextBlock)o;
                    TextBlock normalizedTB = NormalizeTextBlock(toAdd);
                    Rect rect1 = Utils.GetRelativeRect(rect, m_pageObject.VisualElement as FixedDocumentPage);
                    Rect rect2 = Utils.GetRelativeRect(toAdd, m_pageObject.VisualElement as FixedDocumentPage);
                    Text curText = (Text)((SelectableElementInfo)(toAdd.Tag)).GeneratingObject;
                    double RelHeight = curText.ScaleTransform.ScaleX;
                    // A separator is considered only after some non-whitespace text has been
                    // collected.
                    if (!string.IsNullOrEmpty(ret) && !string.IsNullOrEmpty(ret.TrimEnd()))
                    {
                        bool shuldAddSpaceAtTheEnd = false;

                        // lastParagraph is null only before the first TextBlock. A change of
                        // paragraph adds a newline; otherwise a space is added when the gap from
                        // the previous rectangle's right edge exceeds 0.9 of a space width and the
                        // text does not already end in a space. For example, a space width of 4
                        // gives a threshold of 3.6, so a gap of 5 adds a space.
                        if (lastParagraph != null)
                        {
                            Paragraph p = curText.GetAncestor<Paragraph>();
                            if (p != lastParagraph)
                            {
                                shuldAddSpaceAtTheEnd = true;
                                lastParagraph = p;
                            }
                        }

                        if (shuldAddSpaceAtTheEnd)
                        {
                            ret += Environment.NewLine;
                        }
                        else if (rect1.X - lastMax > GetSpaceCharWidthInTextBlock(toAdd) * SPACE_TOLERANCE_COEF && ret.EndsWith(" ") == false)
                        {
                            ret += " ";
                        }
                    }
                    // Exact equality of widths means the selection covers the whole block, so its
                    // text is taken without per-character measuring.
                    if (rect1.Width == rect2.Width)
                    {
                        ret += normalizedTB.Text;
                    }
                    else
                    {
                        double startingPoint = rect2.X;
                        bool outOfBounds = false;
                        // For each character, the prefix widths before and after it are measured
                        // and scaled to the line height; their difference is the character's
                        // width. For example, rect2.X=100, an offset of 20, RelHeight 1 and a
                        // width of 6 place the centre at 123, which is kept when the selection
                        // spans 120 to 150.
                        for (int i = 0; i < normalizedTB.Text.Length; i++)
                        {
                            Char aux = normalizedTB.Text[i];
                            TextBlock tempBlock = new TextBlock();
                            tempBlock.FontSize = normalizedTB.FontSize;
                            tempBlock.FontFamily = normalizedTB.FontFamily;
                            tempBlock.FontWeight = normalizedTB.FontWeight;
                            tempBlock.FontStyle = normalizedTB.FontStyle;
                            tempBlock.Text = normalizedTB.Text.Substring(0, i);
                            tempBlock.Arrange(default(Rect));
                            double offsetBefore = tempBlock.ActualWidth;

                            if (m_pageObject.RotateMode == RotateMode.R0)
                            {
                                if (rect1.Height != tempBlock.ActualHeight)
                                {
                                    offsetBefore *= rect1.Height / tempBlock.ActualHeight;
                                }
                            }
                            else
                            {
                                if (rect1.Width != tempBlock.ActualHeight)
                                {
                                    offsetBefore *= rect1.Width / tempBlock.ActualHeight;
                                }
                            }

                            tempBlock.Text = normalizedTB.Text.Substring(0, i + 1);
                            tempBlock.Arrange(default(Rect));
                            double charWidth = tempBlock.ActualWidth;

                            if (m_pageObject.RotateMode == RotateMode.R0)
                            {
                                if (rect1.Height != tempBlock.ActualHeight)
                                {
                                    charWidth *= rect1.Height / tempBlock.ActualHeight;
                                }
                            }
                            else
                            {
                                if (rect1.Width != tempBlock.ActualHeight)
                                {
                                    charWidth *= rect1.Width / tempBlock.ActualHeight;
                                }
                            }

                            charWidth -= offsetBefore;
                            startingPoint = rect2.X + offsetBefore * RelHeight + 0.5 * charWidth;

                            // The test uses the rectangle's own top edge as Y, and Rect.Contains
                            // counts edges as inside, so only the horizontal position decides.
                            if (!rect1.Contains(new Point(startingPoint, rect1.Y)))
                            {
                                outOfBounds = true;
                            }
                            else
                            {
                                outOfBounds = false;
                            }
                            if (!outOfBounds)
                            {
                                ret += aux;
                            }
                        }
                    }
                    // The right edge of this selection rectangle is the reference for the next
                    // block's gap test.
                    lastMax = rect1.X + rect1.Width;
                    lastParagraph = curText.GetAncestor<Paragraph>();
                }
            }
            TextBlock res = new TextBlock();
            res.Text = ret;
            // When the collected string as a whole is reported as Arabic or Hebrew, it is
            // normalized once more before being returned.
            if (Utils.IsArabicOrHebrew(ret))
            {
                return NormalizeTextBlock(res).Text;
            }
            else
            {
                return ret;
            }
        }

        /// <summary>
        /// It greps the text enclosed in the select canvas;
        /// Used when the page is rotated
        /// </summary>
        /// <returns>The selected text.</returns>
        internal string GetSelectedTextOnRotatedPage()
        {
            // Works like GetSelectedText but along Y: the full-block test compares heights, and
            // the gap is measured from the top of the previous selection rectangle. Characters are
            // placed by their offset along Y from the top of the block.
            String ret = "";
            double lastMax = double.MaxValue;
            UIElementObject lastParagraph = null;
            foreach (Rectangle rect in m_pageObject.SelectionCanvas.Children)
            {
                Object o = rect.Tag;
                if (o.GetType() == typeof(TextBlock))
                {
                    TextBlock toAdd = (TextBlock)o;
                    TextBlock normalizedTB = NormalizeTextBlock(toAdd);
                    Rect rect1 = Utils.GetRelativeRect(rect, m_pageObject.VisualElement as FixedDocumentPage);
                    Rect rect2 = Utils.GetRelativeRect(toAdd, m_pageObject.VisualElement as FixedDocumentPage);
                    Text curText = (Text)((SelectableElementInfo)(toAdd.Tag)).GeneratingObject;
                    double RelHeight = curText.ScaleTransform.ScaleX;
                    // Separators follow the same rules as the unrotated version: a newline on a
                    // paragraph change, otherwise a space when the gap along Y exceeds 0.9 of a
                    // space width.
                    if (!string.IsNullOrEmpty(ret) && !string.IsNullOrEmpty(ret.TrimEnd()))
                    {
                        bool shuldAddSpaceAtTheEnd = false;

                        if (lastParagraph != null)
                        {
                            Paragraph p = curText.GetAncestor<Paragraph>();
                            if (p != lastParagraph)
                            {
                                shuldAddSpaceAtTheEnd = true;
                                lastParagraph = p;
                            }
                        }

                        if (shuldAddSpaceAtTheEnd)
                        {
                            ret += Environment.NewLine;
                        }
                        else if (rect1.Y - lastMax > GetSpaceCharWidthInTextBlock(toAdd) * SPACE_TOLERANCE_COEF && ret.EndsWith(" ") == false)
                        {
                            ret += " ";
                        }
                    }
                    if (rect1.Height == rect2.Height)
                    {
                        ret += normalizedTB.Text;
                    }
                    else
                    {
                        double startingPoint = rect2.Y;
                        bool outOfBounds = false;
                        for (int i = 0; i < normalizedTB.Text.Length; i++)
                        {
                            Char aux = normalizedTB.Text[i];
                            TextBlock tempBlock = new TextBlock();
                            tempBlock.FontSize = normalizedTB.FontSize;
                            tempBlock.FontFamily = normalizedTB.FontFamily;
                            tempBlock.FontWeight = normalizedTB.FontWeight;
                            tempBlock.FontStyle = normalizedTB.FontStyle;
                            tempBlock.Text = normalizedTB.Text.Substring(0, i);
                            tempBlock.Arrange(default(Rect));
                            double offsetBefore = tempBlock.ActualWidth;

                            if (m_pageObject.RotateMode == RotateMode.R0)
                            {
                                if (rect1.Height != tempBlock.ActualHeight)
                                {
                                    offsetBefore *= rect1.Height / tempBlock.ActualHeight;
                                }
                            }
                            else
                            {
                                if (rect1.Width != tempBlock.ActualHeight)
                                {
                                    offsetBefore *= rect1.Width / tempBlock.ActualHeight;
                                }
                            }

                            tempBlock.Text = normalizedTB.Text.Substring(0, i + 1);
                            tempBlock.Arrange(default(Rect));
                            double charWidth = tempBlock.ActualWidth;

                            if (m_pageObject.RotateMode == RotateMode.R0)
                            {
                                if (rect1.Height != tempBlock.ActualHeight)
                                {
                                    charWidth *= rect1.Height / tempBlock.ActualHeight;
                                }
                            }
                            else
                            {
                                if (rect1.Width != tempBlock.ActualHeight)
                                {
                                    charWidth *= rect1.Width / tempBlock.ActualHeight;
                                }
                            }

                            charWidth -= offsetBefore;
                            // The centre here is the block's top plus the scaled prefix offset,
                            // minus half the character's width. For example, 100 + 20 - 3 gives
                            // 117, which must lie within the selection rectangle's vertical span.
                            startingPoint = rect2.Y + offsetBefore * RelHeight - 0.5 * charWidth;

                            if (!rect1.Contains(new Point(rect1.X, startingPoint)))
                            {
                                outOfBounds = true;
                            }
                            else
                            {
                                outOfBounds = false;
                            }
                            if (!outOfBounds)
                            {
                                ret += aux;
                            }
                        }
                    }
                    // Only the top edge of this rectangle is kept for the next gap test, not its
                    // bottom.
                    lastMax = rect1.Y;
                    lastParagraph = curText.GetAncestor<Paragraph>();
                }
            }
            TextBlock res = new TextBlock();
            res.Text = ret;
            if (Utils.IsArabicOrHebrew(ret))
            {
                return NormalizeTextBlock(res).Text;
            }
            else
            {
                return ret;
            }
        }

        /// <summary>
        /// Concatenates the text of every TextBlock in SelectableElements order and records each
        /// element's start offset; non-TextBlock elements get the current offset and add nothing.
        /// On rotated pages the block's Y plays the role of X and X the role of Y. A paragraph
        /// change adds no separator here.
        /// </summary>
        internal string GetPageTextAccurate()
        {
            StringBuilder fullText = new StringBuilder();
            bool isRotated90or270 = m_pageObject.RotateMode != RotateMode.R0;
            double lastMax = double.MaxValue;
            double lastMin = double.MaxValue;
            double lastLen = double.MaxValue;
            UIElementObject lastParagraph = null;
            int currentPosition = 0;

            m_textBlocksStartPoints = new int[m_pageObject.SelectableElements.Count];
            bool blockWithHyphenWasAdded = false;
            for (int i = 0; i < m_pageObject.SelectableElements.Count; i++)
            {
                bool addedOnNextLine = false;
                FrameworkElement element = m_pageObject.SelectableElements[i];
                m_textBlocksStartPoints[i] = currentPosition;

                if (element.GetType() == typeof(TextBlock))
                {
                    TextBlock toAdd = (TextBlock)element;
                    // A block that follows a hyphen-ending block is treated as the continuation of
                    // a hyphenated word, so no space is inserted before it.
                    if (blockWithHyphenWasAdded)
                    {
                        addedOnNextLine = true;
                    }
                    // A block ending in "-" keeps the flag set, so a chain of hyphen blocks joins
                    // all of the following text until the first block that does not end in "-".
                    bool hyphenBlock = toAdd.Text == "-" || toAdd.Text.EndsWith("-");
                    if (hyphenBlock)
                    {
                        blockWithHyphenWasAdded = true;
                    }
                    Rect boundingBox = Utils.GetRelativeRect(toAdd, m_pageObject.VisualElement as FixedDocumentPage);
                    Text curText = (Text)((SelectableElementInfo)(toAdd.Tag)).GeneratingObject;
                    double blockAdvance = isRotated90or270 ? boundingBox.Height : boundingBox.Width;
                    if (fullText.Length > 0 && !string.IsNullOrEmpty(fullText.ToString().TrimEnd()))
                    {
                        bool shouldAddSpaceAtTheEnd = false;

                        if (lastParagraph != null)
                        {
                            Paragraph p = curText.GetAncestor<Paragraph>();
                            if (p != lastParagraph)
                            {
                                shouldAddSpaceAtTheEnd = true;
                                lastParagraph = p;
                            }
                        }

                        // A space is added when the gap from the previous block's end exceeds 0.9
                        // of a space width, or when the block sits on another line, or when it
                        // ends before the previous block ended. For example, a previous line from
                        // 100 to 112 and a block from 115 to 127 lies wholly below it, so a space
                        // is added.
                        if (!shouldAddSpaceAtTheEnd
                            && !fullText.ToString().EndsWith(" ")
                            && toAdd.Text != " "
                            && !addedOnNextLine)
                        {
                            double x = isRotated90or270 ? boundingBox.Y : boundingBox.X;
                            double y = isRotated90or270 ? boundingBox.X : boundingBox.Y;
                            double len = isRotated90or270 ? boundingBox.Width : boundingBox.Height;
                            if (x - lastMax > GetSpaceCharWidthInTextBlock(toAdd) * SPACE_TOLERANCE_COEF
                                || (y > lastMin && y + len > lastMin + lastLen)
                                || (y < lastMin && y + len < lastMin + lastLen)
                                || x + blockAdvance < lastMax)
                            {
                                fullText.Append(' ');
                                currentPosition++;
                                // The space belongs in front of this block, so its recorded start
                                // moves past it. For example, "Hello" then "world" records 5 and
                                // then 6, giving "Hello world".
                                m_textBlocksStartPoints[i]++;
                            }
                        }
                    }
                    fullText.Append(toAdd.Text);
                    currentPosition += toAdd.Text.Length;
                    if (isRotated90or270)
                    {
                        lastMax = boundingBox.Y + boundingBox.Height;
                        lastMin = boundingBox.X;
                        lastLen = boundingBox.Width;
                    }
                    else
                    {
                        lastMax = boundingBox.X + boundingBox.Width;
                        lastMin = boundingBox.Y;
                        lastLen = boundingBox.Height;
                    }
                    lastParagraph = curText.GetAncestor<Paragraph>();
                    // The hyphen flag is cleared only after a block that does not end in a hyphen,
                    // which is the continuation block just appended.
                    if (blockWithHyphenWasAdded && !hyphenBlock)
                    {
                        blockWithHyphenWasAdded = false;
                    }
                }
            }
            return fullText.ToString();
        }

        private double GetSpaceCharWidthInTextBlock(TextBlock textBlock)
        {
            return GetCharWidthInTextBlock(' ', textBlock);
        }

        /// <summary>
        /// Walks the page's object tree instead of the laid-out elements, measuring nothing, and
        /// records one start offset per Text object in depth-first order.
        /// </summary>
        internal string GetPageTextFast()
        {
            StringBuilder fullText = new StringBuilder();
            List<int> listStartPos = new List<int>();
            int currentPosition = 0;

            GetPageTextFastImpl(m_pageObject, ref fullText, ref currentPosition, listStartPos);
            // The collected starts are copied into the table that GetBoundingBoxesPairs and
            // GetTextBlocksForTerm read.
            m_textBlocksStartPoints = new int[listStartPos.Count];
            int i = 0;
            foreach (int item in listStartPos)
            {
                m_textBlocksStartPoints[i] = item;
                i++;
            }

            return fullText.ToString();
        }

        /// <summary>
        /// Text objects append their inner text with each "- " collapsed to "-"; a line-break
        /// annotation appends a space; a paragraph recurses and then appends a space. Other objects
        /// only recurse. For example, a paragraph holding "ab- " and "cd" gives "ab-cd " with
        /// starts 0 and 4, and the position ends at 7.
        /// </summary>
        private void GetPageTextFastImpl(UIElementObject parent, ref StringBuilder text, ref int currentPosition, List<int> listStartPos)
        {
            for (int i = 0; i < parent.Children.Count; i++)
            {
                UIElementObject obj = parent.Children[i];

                if (obj is Text)
                {
                    string theText = ((Text)obj).InnerText;
                    listStartPos.Add(currentPosition);
                    text.Append(theText.Replace("- ", "-"));
                    // The position advances by the uncollapsed length of this block, so
                    // collapsed hyphens from all blocks are carried forward.
                    currentPosition += theText.Length;
                }
                else if (obj is AnnotationObject && ((AnnotationObject)obj).AnnotationType == AnnotationType.LineBreak)
                {
                    text.Append(' ');
                    currentPosition++;
                }
                else if (obj is Paragraph)
                {
                    GetPageTextFastImpl(obj, ref text, ref currentPosition, listStartPos);
                    text.Append(' ');
                    currentPosition++;
                }
                else
                {
                    GetPageTextFastImpl(obj, ref text, ref currentPosition, listStartPos);
                }
            }
        }

        /// <summary>
        /// The type must be exactly SelectableElementInfo, so a Tag of a derived type does not
        /// count as selectable.
        /// </summary>
        private bool IsSelectableElement(FrameworkElement element)
        {
            if (element == null || element.Tag == null)
            {
                return false;
            }
            return element.Tag.GetType() == typeof(SelectableElementInfo);
        }

        /// <summary>
        /// Reads the text from last to first. Runs of Arabic or Hebrew characters come out
        /// reversed, while runs of other characters keep their internal order because each one is
        /// inserted at the front of its run. With Hebrew letters x and y, "xy 12" becomes " 12yx".
        /// Text that is not Arabic or Hebrew is returned as the same block.
        /// </summary>
        private TextBlock NormalizeTextBlock(TextBlock str)
        {
            if (Utils.IsArabicOrHebrew(str.Text) == true)
            {
                StringBuilder res = new StringBuilder();
                StringBuilder temp = new StringBuilder();
                bool arabicOrHebrewText = false;
                for (int i = str.Text.Length - 1; i >= 0; i--)
                {
                    Char c = str.Text[i];
                    if (Utils.IsArabicOrHebrew(c))
                    {
                        if (!arabicOrHebrewText)
                        {
                            res.Append(temp.ToString());
                            temp = new StringBuilder();
                            arabicOrHebrewText = true;
                        }
                        temp.Append(c);
                    }
                    else
                    {
                        if (arabicOrHebrewText)
                        {
                            res.Append(temp.ToString());
                            arabicOrHebrewText = false;
                            temp = new StringBuilder();
                        }
                        temp.Insert(0, c.ToString());
                    }
                }
                res.Append(temp.ToString());
                string normalized = res.ToString();
                // If reordering changed nothing, the original block is returned, so no new block
                // is made.
                if (normalized.CompareTo(str.Text) == 0)
                {
                    return str;
                }
                // The new block copies the font settings, so the per-character measuring in
                // GetSelectedText uses the original font.
                TextBlock ret = new TextBlock()
                {
                    FontSize = str.FontSize,
                    FontFamily = str.FontFamily,
                    FontWeight = str.FontWeight,
                    FontStyle = str.FontStyle
                };
                ret.Arrange(default(Rect));
                ret.Text = normalized;
                return ret;
            }
            else
            {
                return str;
            }
        }
    }
}
