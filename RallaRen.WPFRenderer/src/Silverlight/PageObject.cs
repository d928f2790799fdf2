/*
 * Builds the visual tree for one fixed-document page and decides which layer each child element
 * lands in. The constructor fills the supplied FixedDocumentPage with a back canvas, a stack panel
 * padded by the page margins, a front canvas, then highlight and selection canvases and a
 * zero-size text box. LoadVisualChildren places the page's children. For non-PowerPoint file
 * types, absolutely positioned drawings with a z-index go to the front or back canvas and
 * everything else flows into the stack panel; for PPT and PPTX every child goes into the stack
 * panel. Layout fix-ups and selection or highlighting are handed to six algorithm objects that
 * receive this page, and the page mostly forwards calls to them and exposes their flags. Page text
 * is produced by the fast or accurate strategy and cached once it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media; 
using System.Windows.Documents;
using System.Windows.Ink;
using System.IO.Compression;
using Compression = System.IO.Compression;
using RallaRen.DocumentConversion.Output;
using WPFRenderer.Algorithms;
using RallaRen.DocumentConversion.Output.Highlighting;

namespace RallaRen.Silverlight
{
    internal class PageObject : UIElementObject
    {
        // Algorithms
        AdjustTextBlocksAlgorithm m_adjustTextBlocksAlgorithm = null;
        AdjustZIndexAlgorithm m_adjustZIndexAlgorithm = null;
        AlignAbsoluteDrawingsAlgorithm m_alignAbsoluteDrawingsAlgorithm = null;
        OCRImageAlgorithm m_doOCRImageAlgorithm = null;
        HandleOverlapAlgorithm m_handleOverlapAlgorithm = null;
        SelectionAndHitHighlightAlgorithm m_selectionAndHitHighlightAlgorithm = null;

        /// <summary>
        /// Returned by reference through ResourceKeys, so callers that add keys change this page's
        /// own list.
        /// </summary>
        private List<string> m_resourceKeys = new List<string>();

        /// <summary>
        /// Read by LoadVisualChildren to choose between canvas routing and plain stacking, so it
        /// must be set before that call; the default Other takes the canvas route.
        /// </summary>
        public FileType FileType = FileType.Other;

        // Visual Elements
        private StackPanel m_stackPanel = null;
        /// <summary>
        /// The front and back canvases share the stack panel's translate transform but not its
        /// margin, so absolute drawings are placed from the offset origin rather than from inside
        /// the margins.
        /// </summary>
        private Canvas m_frontCanvas = null;
        private Canvas m_backCanvas = null;
        /// <summary>
        /// The caller's page element; this class only adds children to it and sets its size,
        /// background and clip.
        /// </summary>
        private FixedDocumentPage m_visualElement = null;
        /// <summary>
        /// Added with MaxWidth and MaxHeight of 0 so it takes no visible space; it is exposed
        /// through FocusTextBox.
        /// </summary>
        TextBox m_FocusTextBox;

        /// <summary>
        /// Copied onto the page element only inside LoadVisualChildren, so a later change to
        /// Background does not reach the visual.
        /// </summary>
        private Brush m_background = new SolidColorBrush(Colors.White);
        /// <summary>
        /// Collects the elements that children register with RegisterSelectableElement;
        /// SelectableElements and SelectableObjects both read from this one builder.
        /// </summary>
        private readonly SelectableElementsBuilder _selectableElementsBuilder = new SelectableElementsBuilder();

        //Page dimensions
        private double m_pageWidth;
        private double m_pageHeight;
        private double m_pageMargin;
        private double m_pageMarginLeft;
        private double m_pageMarginRight;
        private double m_pageMarginTop;
        private double m_pageMarginBottom;
        private double m_offsetX;
        private double m_offsetY;

        //Important flags
        private bool m_useZIndex;
        /// <summary>
        /// Set to true by SetClip, which ApplyClip runs; nothing in this class resets it.
        /// </summary>
        public bool ClipDone;

        // Text retrieval strategy
        private string m_textRetrievalStrategy = "fast";

        // Dash Array paths
        private List<SilverlightPath> m_dashArrayPaths = new List<SilverlightPath>();

        // Selection
        static readonly Color SelectionColor;
        /// <summary>
        /// Built once in the static constructor and shared by every page.
        /// </summary>
        static readonly Brush SelectionColorBrush;
        private Canvas m_selectionCanvas;
        private Canvas m_highlightCanvas;

        // OCR
        private bool m_isPreOCR;

        // transparency
        private Brush m_transparentBrush = new SolidColorBrush(Colors.Transparent);
        /// <summary>
        /// Fixed at construction; SelectedText uses it to choose between the normal and the
        /// rotated-page extraction.
        /// </summary>
        private RotateMode m_rotateMode;

        /// <summary>
        /// Null until EnsurePageText runs; an empty result is not treated as cached.
        /// </summary>
        private string cachedText = null;

        public double PageMarginLeft
        {
            get { return m_pageMarginLeft; }
        }
        public double PageMarginRight
        {
            get { return m_pageMarginRight; }
        }
        public double PageMarginTop
        {
            get { return m_pageMarginTop; }
        }
        public double PageMarginBottom
        {
            get { return m_pageMarginBottom; }
        }
        public List<string> ResourceKeys
        {
            get { return m_resourceKeys; }
        }
        public bool UseZIndex
        {
            get { return m_useZIndex; }
            set { m_useZIndex = value; }
        }
        public bool IsPreOCR
        {
            get { return m_isPreOCR; }
            set { m_isPreOCR = value; }
        }

        public override Brush GetBackground()
        {
            return m_background;
        }

        /// <summary>
        /// Color is a struct, so setting A changes the static field's own copy; a static readonly
        /// field may be changed here because this is the static constructor. The brush is built
        /// after the alpha change, so it is blue at 70 of 255, about 27% opaque.
        /// </summary>
        static PageObject()
        {
            SelectionColor = Colors.Blue;
            SelectionColor.A = 70;

            SelectionColorBrush = new SolidColorBrush(SelectionColor);

        }

        /// <summary>
        /// The layers are added to the page in this order: back canvas, stack panel, front canvas,
        /// highlight canvas, selection canvas, focus text box. When no z-index is set, the later
        /// ones draw on top, so selection paints above highlights and both paint above content.
        /// </summary>
        public PageObject(FixedDocumentPage fixedDocumentPage, double pageWidth, double pageHeight, double offsetX, double offsetY, double pageMargin, double pageMarginLeft, double pageMarginRight, double pageMarginTop, double pageMarginBottom, bool useMinWidth, bool useMinHeight, RotateMode rotateMode)
        {
            m_isRasterizable = true;

            m_pageWidth = pageWidth;
            m_pageHeight = pageHeight;
            m_pageMargin = pageMargin;
            m_pageMarginLeft = pageMarginLeft;
            m_pageMarginRight = pageMarginRight;
            m_pageMarginTop = pageMarginTop;
            m_pageMarginBottom = pageMarginBottom;
            m_rotateMode = rotateMode;
            m_offsetX = offsetX;
            m_offsetY = offsetY;

            // One transform instance is shared by the three content layers so they all shift by
            // the same (offsetX, offsetY); the highlight and selection canvases are not shifted.
            Transform t = new TranslateTransform() { X = offsetX, Y = offsetY };

            m_stackPanel = new StackPanel() { RenderTransform = t };
            m_frontCanvas = new Canvas() { RenderTransform = t };
            m_backCanvas = new Canvas() { RenderTransform = t };

            m_visualElement = fixedDocumentPage;


            m_visualElement.Children.Add(m_backCanvas);
            m_visualElement.Children.Add(m_stackPanel);
            m_visualElement.Children.Add(m_frontCanvas);

            // A size of 0 leaves that dimension unset. useMinHeight sets only a minimum so the
            // page can grow taller than pageHeight; otherwise the height is fixed. The width block
            // below works the same way.
            if (pageHeight != 0)
            {
                if (useMinHeight)
                {
                    m_visualElement.MinHeight = pageHeight;
                }
                else
                {
                    m_visualElement.Height = pageHeight;
                }
            }

            if (pageWidth != 0)
            {
                if (useMinWidth)
                {
                    m_visualElement.MinWidth = pageWidth;
                }
                else
                {
                    m_visualElement.Width = pageWidth;
                }
            }

            // Only the stack panel gets the margins; the front and back canvases start at the
            // translated origin.
            m_stackPanel.Margin = new Thickness(pageMarginLeft, pageMarginTop, pageMarginRight, pageMarginBottom);


            m_selectionCanvas = new Canvas();
            m_selectionCanvas.Name = "SelectionCanvas";
            m_selectionCanvas.Background = new SolidColorBrush(Colors.Transparent);

            m_highlightCanvas = new Canvas();
            m_highlightCanvas.Name = "HighlightCanvas";
            m_highlightCanvas.Background = new SolidColorBrush(Colors.Transparent);

            m_FocusTextBox = new TextBox();
            m_FocusTextBox.MaxWidth = 0;
            m_FocusTextBox.MaxHeight = 0;


            m_visualElement.Children.Add(m_highlightCanvas);
            m_visualElement.Children.Add(m_selectionCanvas);
            m_visualElement.Children.Add(m_FocusTextBox);

            // The algorithms are created last, after every layer and field they could reach
            // through this page has been assigned.
            m_adjustTextBlocksAlgorithm = new AdjustTextBlocksAlgorithm(this);
            m_adjustZIndexAlgorithm = new AdjustZIndexAlgorithm(this);
            m_alignAbsoluteDrawingsAlgorithm = new AlignAbsoluteDrawingsAlgorithm(this);
            m_doOCRImageAlgorithm = new OCRImageAlgorithm(this);
            m_handleOverlapAlgorithm = new HandleOverlapAlgorithm(this);
            m_selectionAndHitHighlightAlgorithm = new SelectionAndHitHighlightAlgorithm(this);

        }

        //Selection Implementation
        public void RegisterSelectableElement(SelectableElement obj, long zIndex)
        {
            _selectableElementsBuilder.RegisterSelectableElement(obj, zIndex);
        }

        public void Highlight(ISelectable selectableObject, Int32 startPosition, Int32 length,
                              Color color)
        {
            m_selectionAndHitHighlightAlgorithm.Highlight(selectableObject, startPosition, length, color);
        }

        /// <summary>
        /// Any exception inside the algorithm is swallowed and an empty list comes back, so a
        /// failure looks the same as a range with no boxes; GetHighlightBoxes below lets exceptions
        /// through.
        /// </summary>
        public List<Rect> GetBoundingBoxes(int startIndex, int length)
        {
            try
            {
                return m_selectionAndHitHighlightAlgorithm.GetBoundingBoxes(startIndex, length);
            }
            catch (Exception)
            {
                return new List<Rect>();
            }
        }

        public Dictionary<int, Rect> GetHighlightBoxes(int startIndex, int length)
        {
            return m_selectionAndHitHighlightAlgorithm.GetHighlightBoxes(startIndex, length);
        }

        /// <summary>
        /// Exceptions from the algorithm are swallowed, so a failed highlight leaves no visible
        /// change and raises no error.
        /// </summary>
        public void HighlightRange(int startIndex, int length, Color color)
        {
            try
            {
                m_selectionAndHitHighlightAlgorithm.HighlightRange(startIndex, length, color);
            }
            catch (Exception)
            { }
        }

        public void ClearHighlight(Color color)
        {
            m_selectionAndHitHighlightAlgorithm.ClearHighlight(color);
        }

        public void ClearHighlight()
        {
            m_selectionAndHitHighlightAlgorithm.ClearHighlight();

        }

        /// <summary>
        /// Uses the rotated-page extraction for any RotateMode other than NoRotation.
        /// </summary>
        public string SelectedText
        {
            get
            {
                if (RotateMode == RotateMode.NoRotation)
                {
                    return m_selectionAndHitHighlightAlgorithm.GetSelectedText();
                }
                else
                {
                    return m_selectionAndHitHighlightAlgorithm.GetSelectedTextOnRotatedPage();
                }
            }
        }

        public override FrameworkElement VisualElement
        {
            get { return m_visualElement; }

        }

        /// <summary>
        /// Works in two passes. First every child builds its own subtree, receiving the page's
        /// canvases unless the file is PPT or PPTX. Then each child's visual is placed in a layer.
        /// </summary>
        public override void LoadVisualChildren()
        {
            m_visualElement.Background = m_background;

            //pass parent canvas to children elements
            foreach (UIElementObject child in m_children)
            {
                // Passing the canvases lets nested absolute drawings attach to the page-level
                // layers, as Paragraph's canvas overload does.
                if ((FileType != FileType.PptFile) && (FileType != FileType.PptxFile))
                    child.LoadVisualChildren(m_frontCanvas, m_backCanvas);
                else
                    child.LoadVisualChildren();
            }
            //place children and sub children correctly in z order
            if ((FileType != FileType.PptFile) && (FileType != FileType.PptxFile))
            {
                foreach (UIElementObject child in m_children)
                {
                    // Bookmarks are skipped and get no layer at all on this path.
                    if (child is BookmarkObject)
                    {
                        continue;
                    }
                    if (child is DrawingObject)
                    {
                        DrawingObject ido = (DrawingObject)child;
                        // Only a drawing that is both absolute and has a z-index leaves the flow.
                        // A ZIndex of 0 counts as front; for example, -1 goes to the back canvas,
                        // below the stack panel content. ActualParent records this page as the
                        // drawing's placement parent.
                        if (ido.LayoutOptions.Position == Position.Absolute && ido.HasZIndex)
                        {
                            ido.ActualParent = this;
                            if (ido.ZIndex >= 0)
                                this.m_frontCanvas.Children.Add(child.VisualElement);
                            else
                                this.m_backCanvas.Children.Add(child.VisualElement);
                        }
                        else
                        {
                            m_stackPanel.Children.Add(child.VisualElement); //bottommost in z index
                        }
                    }
                    else
                        m_stackPanel.Children.Add(child.VisualElement);
                }
            }
            else
            {
                // PowerPoint pages stack every child in order, including bookmarks and absolute
                // drawings, with no canvas routing.
                foreach (UIElementObject child in m_children)
                {
                    m_stackPanel.Children.Add(child.VisualElement);
                }
            }

        }

        /// <summary>
        /// Left empty: a page is the root and does its work only in the parameterless overload.
        /// </summary>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }

        /// <summary>
        /// Walks up the Parent chain to the first ancestor whose type is exactly Grid, so a
        /// subclass of Grid does not match; returns null when none is found. Each ancestor it
        /// passes must be a FrameworkElement or the cast throws.
        /// </summary>
        public Grid GetPageGrid()
        {
            DependencyObject item = m_visualElement.Parent;

            while (item != null && item.GetType() != typeof(Grid))
            {
                item = ((FrameworkElement)item).Parent;
            }

            return (Grid)item;
        }
        /// <summary>
        /// Collects, depth first, every DrawingObject below element that has at least one direct
        /// child that is a ShapeBase, DrawingObject or Paragraph; element itself is never included.
        /// It recurses into every child whether or not that child matched. For example, page →
        /// drawing A (holding a Paragraph) → drawing B (holding a ShapeBase) yields [A, B].
        /// </summary>
        public List<DrawingObject> GetAllDrawings(UIElementObject element)
        {
            List<DrawingObject> drawings = new List<DrawingObject>();

            if (element == null)
            {
                return drawings;
            }

            foreach (UIElementObject child in element.Children)
            {
                if (child is DrawingObject)
                {
                    var gchilds = child.Children;
                    foreach (UIElementObject gchild in gchilds)
                    {
                        if (gchild is ShapeBase || gchild is DrawingObject || gchild is Paragraph)
                        {
                            drawings.Add((DrawingObject)child);
                            break;
                        }
                    }
                }
                drawings.AddRange(GetAllDrawings(child));
            }
            return drawings;
        }

        /// <summary>
        /// Returns true for any element, including null.
        /// </summary>
        public static bool CheckElementIsInVisualTree(UIElement element)
        {
            return true;
        }

        internal void AdjustZIndex()
        {
            m_adjustZIndexAlgorithm.AdjustZIndex();
        }

        internal void AlignAbsoluteDrawings()
        {
            m_alignAbsoluteDrawingsAlgorithm.AlignAbsoluteDrawings();
        }

        internal void AdjustTextBlocks()
        {
            m_adjustTextBlocksAlgorithm.AdjustTextBlocks();
        }

        internal void HandleOverlap()
        {
            m_handleOverlapAlgorithm.HandleOverlap();
        }

        internal void HideOCRText()
        {
            m_doOCRImageAlgorithm.HideOCRText();
        }

        /// <summary>
        /// Runs SetClip, which also sets ClipDone.
        /// </summary>
        internal void ApplyClip()
        {
            SetClip();
        }

        public double PageWidth
        {
            get { return m_pageWidth; }

            set { m_pageWidth = value; }
        }

        public double PageHeight
        {
            get { return m_pageHeight; }
            set { this.m_pageHeight = value; }
        }

        public double PageMargin
        {
            get { return m_pageMargin; }
            set { m_pageMargin = value; }
        }

        public RotateMode RotateMode
        {
            get { return m_rotateMode; }
        }

        public StackPanel PageContentFrame
        {
            get { return m_stackPanel; }
        }
        /// <summary>
        /// The flags below report state kept by the algorithm objects and are only as current as
        /// the last call into each one.
        /// </summary>
        public bool HasZIndexSet
        {
            get { return m_adjustZIndexAlgorithm.HasZIndexSet; }
        }

        public bool HasAlignedDrawings
        {
            get { return m_alignAbsoluteDrawingsAlgorithm.HasAlignedDrawings; }
        }

        public bool CheckForOCRText
        {
            get { return m_doOCRImageAlgorithm.CheckForOCRText; }
        }
        public bool OverlappingFlag
        {
            get { return m_handleOverlapAlgorithm.OverlappingFlag; }
        }
        public bool HasAdjustedTextBlocks
        {
            get { return m_adjustTextBlocksAlgorithm.HasAdjustedTextBlocks; }
        }

        /// <summary>
        /// Set this before LoadVisualChildren; afterwards only the field changes.
        /// </summary>
        public Brush Background
        {
            get
            {
                return m_background;
            }
            set
            {
                m_background = value;
            }
        }


        public Dictionary<int, FrameworkElement> SelectableElements
        {
            get { return _selectableElementsBuilder.GetSelectableElements(); }
        }


        public Canvas SelectionCanvas
        {
            get { return m_selectionCanvas; }
        }

        public Canvas HighlightCanvas
        {
            get { return m_highlightCanvas; }
        }

        public TextBox FocusTextBox
        {
            get { return m_FocusTextBox; }
        }

        public SelectionState SelectionState
        {
            get { return m_selectionAndHitHighlightAlgorithm.SelectionState; }
        }


        public bool IsMouseOver
        {
            get { return m_selectionAndHitHighlightAlgorithm.IsMouseOver; }
        }

        public bool IsDraggingSelection
        {
            get { return m_selectionAndHitHighlightAlgorithm.IsDraggingSelection; }
        }

        public bool IsDraggingPage
        {
            get { return m_selectionAndHitHighlightAlgorithm.IsDraggingPage; }
        }

        public bool IsLeftMouseButtonDown
        {
            get { return m_selectionAndHitHighlightAlgorithm.IsLeftMouseButtonDown; }
        }

        /// <summary>
        /// Only the exact, case-sensitive string "accurate" selects the accurate extractor; the
        /// default "fast" or any other value uses the fast one. A change has no effect once
        /// non-empty text is cached.
        /// </summary>
        public string TextRetrievalStrategy
        {
            get { return m_textRetrievalStrategy; }
            set { m_textRetrievalStrategy = value; }
        }

        public Dictionary<int, ISelectable> SelectableObjects
        {
            get
            {
                return _selectableElementsBuilder.GetSelectableObjects();
            }
        }

        //Clip method  

        private void SetClip()
        {
            // ClipDone is set before the size is measured, so it is true even if the resulting
            // rectangle is 0 by 0.
            ClipDone = true;

            RectangleGeometry rectangle = new RectangleGeometry();

            double actualWidth = this.VisualElement.ActualWidth;

            double actualHeight = this.VisualElement.ActualHeight;

            // Each dimension is chosen the same way. If the measured size is unusable (0, NaN or
            // infinite), the declared Width or Height is used when it is usable. Otherwise the
            // larger of the two is used. For example, measured 600 and declared 612 gives 612;
            // measured 0 and declared NaN leaves 0.
            if (actualWidth == 0 || Double.IsNaN(actualWidth) || Double.IsNegativeInfinity(actualWidth) || Double.IsPositiveInfinity(actualWidth))
            {
                var width = this.VisualElement.Width;

                if (width != 0 && !Double.IsNaN(width) && !Double.IsNegativeInfinity(width) && !Double.IsPositiveInfinity(width))
                {
                    actualWidth = width;
                }
            }
            else
            {
                var width = this.VisualElement.Width;

                if (width != 0 && !Double.IsNaN(width) && !Double.IsNegativeInfinity(width) && !Double.IsPositiveInfinity(width) && width > actualWidth)
                {
                    actualWidth = width;
                }
            }

            if (actualHeight == 0 || Double.IsNaN(actualHeight) || Double.IsNegativeInfinity(actualHeight) || Double.IsPositiveInfinity(actualHeight))
            {
                var height = this.VisualElement.Height;

                if (height != 0 && !Double.IsNaN(height) && !Double.IsNegativeInfinity(height) && !Double.IsPositiveInfinity(height))
                {
                    actualHeight = height;
                }
            }
            else
            {
                var height = this.VisualElement.Height;

                if (height != 0 && !Double.IsNaN(height) && !Double.IsNegativeInfinity(height) && !Double.IsPositiveInfinity(height) && height > actualHeight)
                {
                    actualHeight = height;
                }
            }

            // The clip is anchored at the page element's own origin (0,0), not at the translated
            // content offset.
            rectangle.Rect = new Rect(0, 0, actualWidth, actualHeight);
            this.m_visualElement.Clip = rectangle;
        }

        internal string GetPageText()
        {
            EnsurePageText();
            return this.cachedText;

        }
        /// <summary>
        /// Text is cached only when the result is non-empty, so a page with no text runs the
        /// extraction again on every call.
        /// </summary>
        internal void EnsurePageText()
        {
            // Need not calculate for speed
            if (!string.IsNullOrEmpty(this.cachedText)) return;

            if (this.TextRetrievalStrategy == "accurate")
                this.cachedText = m_selectionAndHitHighlightAlgorithm.GetPageTextAccurate();
            else
                this.cachedText = m_selectionAndHitHighlightAlgorithm.GetPageTextFast();
        }

        public string GetFileType()
        {
            return this.FileType.ToString();
        }

        //NOTE : Implementation of switching between selection for print and screen only
        public void SwitchCanvasToPrintMode()
        {
            // Only the Name properties change; no canvas is added, removed or cleared.
            m_selectionCanvas.Name = "printModeInternalSelectionCanvas";
            m_highlightCanvas.Name = "printModeInternalHighlightCanvas";
        }

        private enum HighlightType
        {
            Selection,
            HitHighlight
        }

        /// <summary>
        /// Paths collect here until ApplyDashArrays runs. The list is never cleared, so a second
        /// ApplyDashArrays call applies each dash array again.
        /// </summary>
        internal void AddDashArrayPath(SilverlightPath silverlightPath)
        {
            m_dashArrayPaths.Add(silverlightPath);
        }

        internal void ApplyDashArrays()
        {
            foreach (var dashArrayPath in m_dashArrayPaths)
            {
                dashArrayPath.ApplyDashArray();
            }
        }

        /// <summary>
        /// Returns the same brush instance on every call, so it is shared by everyone who gets it.
        /// </summary>
        internal Brush GetTransparentBrush()
        {
            return m_transparentBrush;
        }

        /// <summary>
        /// Used to get the list of TermTextBlockInfo for the whole terms.
        /// </summary>
        /// <param name="startIndex">start index in original document content.</param>
        /// <param name="length">length of the term</param>
        /// <returns>List<TermTextBlockInfo>() - the list of TermTextBlockInfo to highlight the term content and positions on document</returns>
        internal List<TermTextBlockInfo> GetTextBlocksForTerm(int startIndex, int length)
        {
          return m_selectionAndHitHighlightAlgorithm.GetTextBlocksForTerm(startIndex, length);
        }
    }
}
