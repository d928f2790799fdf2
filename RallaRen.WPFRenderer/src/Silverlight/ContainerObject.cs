/*
 * Reads a container element's attributes into a WPF Canvas, places it at x/y, and fills it with
 * its children's visuals. ExtractProperties must run before PostProcessRotation, because the
 * rotation center is worked out from the stored position and size. In the two-canvas load,
 * absolutely placed drawings that have a z-index are moved onto page-level canvases instead of
 * staying in the container. Alongside it are an annotation that draws nothing, a grey placeholder
 * for images that cannot be decoded, and the event data for a hyperlink click.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// The "container" element: a box (text body of a shape, header or footer) placed at x/y with
    /// its own width and height, optionally rotated about center-x/center-y and flipped.
    /// </summary>
    public class ContainerObject : UIElementObject
    {
        /// <summary>
        /// Holds every child visual that AddVisual accepts, and is what VisualElement returns.
        /// </summary>
        private readonly Canvas m_visualElement = new Canvas();
        /// <summary>
        /// The position is kept in page coordinates so that PostProcessRotation can turn a
        /// page-level center into one relative to the box.
        /// </summary>
        private double m_x;
        private double m_y;
        /// <summary>
        /// Null when the attribute is missing or does not parse, and then the box's own center is
        /// used.
        /// </summary>
        private double? m_centerX;
        private double? m_centerY;

        public object Tag { get; set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double Rotation { get; private set; }
        public bool HasFlipV { get; private set; }
        public bool HasFlipH { get; private set; }
        public bool PreventClipping { get; private set; }
        internal AlignHeight AlignHeight { get; private set; }

        /// <summary>
        /// Laid-out size of the content, or the declared size before layout.
        /// </summary>
        public double ActualContentWidth { get { return m_visualElement.ActualWidth > 0 ? m_visualElement.ActualWidth : Width; } }
        public double ActualContentHeight { get { return m_visualElement.ActualHeight > 0 ? m_visualElement.ActualHeight : Height; } }

        public override FrameworkElement VisualElement { get { return m_visualElement; } }

        public void ExtractProperties(Dictionary<string, string> attributes)
        {
            // A missing or unparsable number becomes 0, so a bare element sits at 0,0 with no
            // rotation.
            m_x = Number(attributes, "x") ?? 0;
            m_y = Number(attributes, "y") ?? 0;
            Width = Number(attributes, "width") ?? 0;
            Height = Number(attributes, "height") ?? 0;
            Rotation = Number(attributes, "rot") ?? 0;
            m_centerX = Number(attributes, "center-x");
            m_centerY = Number(attributes, "center-y");
            HasFlipV = Flag(attributes, "flip-v");
            HasFlipH = Flag(attributes, "flip-h");
            PreventClipping = Flag(attributes, "preventClipping");
            string align;
            attributes.TryGetValue("align", out align);
            // Any align value other than "center" or "bottom", including a missing one, gives Top.
            AlignHeight = align == "center" ? AlignHeight.Center : align == "bottom" ? AlignHeight.Bottom : AlignHeight.Top;

            Canvas.SetLeft(m_visualElement, m_x);
            Canvas.SetTop(m_visualElement, m_y);
            // A width or height of 0 or less leaves the canvas dimension unset, so it sizes to its
            // content.
            if (Width > 0) m_visualElement.Width = Width;
            if (Height > 0) m_visualElement.Height = Height;
            m_visualElement.HorizontalAlignment = HorizontalAlignment.Left;
            m_visualElement.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Turns the box by Rotation degrees about its center point (the box's own center when no
        /// center-x/center-y was given).
        /// </summary>
        public void PostProcessRotation()
        {
            if (Rotation == 0) return;
            // RenderTransform works in the element's own coordinates, so a page-level center is
            // shifted by the box origin. For example, x=100 and center-x=150 give cx=50; with no
            // center-x and a width of 80, cx is 40.
            double cx = m_centerX.HasValue ? m_centerX.Value - m_x : Width / 2;
            double cy = m_centerY.HasValue ? m_centerY.Value - m_y : Height / 2;
            m_visualElement.RenderTransform = new RotateTransform(Rotation, cx, cy);
        }

        /// <summary>
        /// Children build their own visuals first, so each VisualElement is complete before it is
        /// added here.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (var child in m_children)
                child.LoadVisualChildren();
            foreach (var child in m_children)
                AddVisual(child);
        }

        /// <summary>
        /// As above, but absolutely placed drawings with a z-index go onto the page's front or back
        /// canvas.
        /// </summary>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (var child in m_children)
                child.LoadVisualChildren(front, back);
            foreach (var child in m_children)
            {
                // A z-index of 0 or more goes to the front canvas and a negative one to the back.
                // ActualParent keeps the link to this container, because the visual no longer sits
                // inside it.
                if (child is DrawingObject drawing && drawing.LayoutOptions.Position == Position.Absolute && drawing.HasZIndex)
                {
                    drawing.ActualParent = this;
                    (drawing.ZIndex >= 0 ? front : back).Children.Add(child.VisualElement);
                    continue;
                }
                AddVisual(child);
            }
        }

        private void AddVisual(UIElementObject child)
        {
            // Null visuals and bookmark, text-block-info and annotation children are never added
            // to the canvas.
            if (child.VisualElement == null || child is BookmarkObject || child is TextBlockInfo || child is AnnotationObject)
                return;
            m_visualElement.Children.Add(child.VisualElement);
        }

        private static double? Number(Dictionary<string, string> attributes, string name)
        {
            double value;
            // Invariant culture makes "1.5" parse in any locale, while "1,5" fails and gives null.
            return attributes.ContainsKey(name) && double.TryParse(attributes[name], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }

        private static bool Flag(Dictionary<string, string> attributes, string name)
        {
            bool value;
            // True only when the value parses as a boolean true, such as "true" or "True"; values
            // like "1" or "yes" give false.
            return attributes.ContainsKey(name) && bool.TryParse(attributes[name], out value) && value;
        }
    }

    /// <summary>
    /// An "annotation" element; only line breaks are kept, and they draw nothing.
    /// </summary>
    internal class AnnotationObject : UIElementObject
    {
        public AnnotationObject(AnnotationType annotationType)
        {
            AnnotationType = annotationType;
        }

        public AnnotationType AnnotationType { get; private set; }

        public override FrameworkElement VisualElement { get { return null; } }

        public override void LoadVisualChildren()
        {
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }
    }

    /// <summary>
    /// Placeholder drawn instead of an image that cannot be decoded: a grey frame with the
    /// image's alternative text.
    /// </summary>
    internal class UnsupportedImage
    {
        public FrameworkElement VisualElement { get; private set; }

        public void Draw(Size size, string alt)
        {
            var border = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = Brushes.LightGray,
                Child = new TextBlock { Text = alt ?? string.Empty, TextWrapping = TextWrapping.Wrap }
            };
            // A NaN dimension leaves the border to size itself around the wrapped text.
            if (!double.IsNaN(size.Width)) border.Width = size.Width;
            if (!double.IsNaN(size.Height)) border.Height = size.Height;
            VisualElement = border;
        }
    }

    /// <summary>
    /// A click on a hyperlinked element of the page.
    /// </summary>
    public class HyperlinkClickedEventArgs : System.EventArgs
    {
        public HyperlinkClickedEventArgs(System.Windows.Input.MouseButtonEventArgs mouseArgs, bool isExternal, string url)
        {
            MouseArgs = mouseArgs;
            IsExternal = isExternal;
            Url = url;
        }

        public System.Windows.Input.MouseButtonEventArgs MouseArgs { get; private set; }
        public bool IsExternal { get; private set; }
        public string Url { get; private set; }
    }
}
