using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// The WPF element one fixed-layout page is drawn on. Load parses the page XML into the page
    /// object model (XmlSAXParser builds the PageObject, which puts its layers into this grid),
    /// lays the page out and runs the page algorithms that need measured sizes.
    /// </summary>
    public class FixedDocumentPage : Grid, IFixedDocumentPage, IDisposable
    {
        private readonly PageRenderingOptions m_renderingOptions;

        public FixedDocumentPage(PageRenderingOptions renderingOptions)
        {
            m_renderingOptions = renderingOptions ?? new PageRenderingOptions();
        }

        public event RoutedEventHandler OnPageLoad;
        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;
        public event MouseButtonEventHandler TextSelected;

        internal PageObject PageObject { get; private set; }

        public FixedDocumentPageInfo PageInfo { get; private set; }

        /// <summary>
        /// Set when the XML could not be drawn: a parse failure or no page element.
        /// </summary>
        public bool HasErrors { get; private set; }

        public RotateMode RotateMode { get { return PageObject == null ? RotateMode.None : PageObject.RotateMode; } }

        public string PageText { get { return PageObject == null ? null : PageObject.GetPageText(); } }

        public void Load(XmlReader reader, ResourceMap resources)
        {
            PageInfo = new FixedDocumentPageInfo();
            var parser = new XmlSAXParser(this, resources, m_renderingOptions);
            try
            {
                parser.Parse(reader, PageInfo);
            }
            catch (MaxElementsReachedException)
            {
                HasErrors = true;
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("Page could not be drawn: " + ex.Message);
                HasErrors = true;
            }
            PageObject = parser.PageObject;
            if (PageObject == null)
            {
                HasErrors = true;
                return;
            }

            PageObject.LoadVisualChildren();
            UpdatePageLayout();
            // Each algorithm moves elements by their measured positions, so layout is redone
            // after each.
            PageObject.AdjustZIndex();
            PageObject.AlignAbsoluteDrawings();
            UpdatePageLayout();
            PageObject.AdjustTextBlocks();
            UpdatePageLayout();
            PageObject.HandleOverlap();
            PageObject.HideOCRText();
            PageObject.ApplyDashArrays();
            PageObject.ApplyClip();
            UpdatePageLayout();

            OnPageLoad?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Measures and arranges the page at its own size, as a window would when showing it.
        /// </summary>
        public void UpdatePageLayout()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Arrange(new Rect(DesiredSize));
            UpdateLayout();
        }

        /// <summary>
        /// The page's selectable elements in selection order.
        /// </summary>
        public List<ISelectable> SelectableObjects
        {
            get { return PageObject == null ? new List<ISelectable>() : PageObject.SelectableObjects.OrderBy(p => p.Key).Select(p => p.Value).ToList(); }
        }

        public bool HaveHyperlinkSubscribers()
        {
            return HyperlinkClicked != null;
        }

        public void OnHyperlinkClicked(HyperlinkClickedEventArgs e)
        {
            HyperlinkClicked?.Invoke(this, e);
        }

        public void OnTextSelected(MouseButtonEventArgs e)
        {
            TextSelected?.Invoke(this, e);
        }

        public void Dispose()
        {
            Children.Clear();
            PageObject = null;
        }
    }
}
