using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Geometry, hit-testing and text helpers shared by the page algorithms. "Host coordinates"
    /// are those of the visual root of the element tree.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// One transform doing first, then second.
        /// </summary>
        public static MatrixTransform CombineTransforms(Transform first, Transform second)
        {
            return new MatrixTransform(Matrix.Multiply(first.Value, second.Value));
        }

        public static void ExtractHyperlinkInfo(HyperlinkResource resource, UIElementObject obj)
        {
            obj.Href = resource.Value;
            obj.HrefTarget = resource.Target;
        }

        public static DependencyObject GetVisualRoot(DependencyObject element)
        {
            DependencyObject parent;
            while ((parent = VisualTreeHelper.GetParent(element)) != null)
                element = parent;
            return element;
        }

        /// <summary>
        /// The element's bounds in the coordinates of relativeTo.
        /// </summary>
        public static Rect GetRelativeRect(UIElement element, Visual relativeTo)
        {
            return element.TransformToVisual(relativeTo).TransformBounds(new Rect(element.RenderSize));
        }

        /// <summary>
        /// The bounds of length characters of the text block starting at start, in the
        /// coordinates of relativeTo.
        /// </summary>
        public static Rect GetRelativeRect(TextBlock textBlock, int start, int length, Visual relativeTo)
        {
            var origin = textBlock.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            var first = origin.GetPositionAtOffset(start) ?? textBlock.ContentEnd;
            var last = origin.GetPositionAtOffset(start + length) ?? textBlock.ContentEnd;
            var bounds = first.GetCharacterRect(LogicalDirection.Forward);
            bounds.Union(last.GetCharacterRect(LogicalDirection.Backward));
            return textBlock.TransformToVisual(relativeTo).TransformBounds(bounds);
        }

        public static Rect GetAbsoluteRect(FrameworkElement element)
        {
            return GetRelativeRect(element, (Visual)GetVisualRoot(element));
        }

        /// <summary>
        /// Elements of subtree under the point given in host coordinates, topmost first.
        /// </summary>
        public static List<UIElement> FindElementsInHostCoordinates(Point point, UIElement subtree)
        {
            return HitTest(subtree, new PointHitTestParameters(FromHost(subtree).Transform(point)));
        }

        /// <summary>
        /// Elements of subtree touching the rectangle given in host coordinates, topmost first.
        /// </summary>
        public static List<UIElement> FindElementsInHostCoordinates(Rect rect, UIElement subtree)
        {
            return HitTest(subtree, new GeometryHitTestParameters(new RectangleGeometry(FromHost(subtree).TransformBounds(rect))));
        }

        private static GeneralTransform FromHost(UIElement subtree)
        {
            var root = GetVisualRoot(subtree) as Visual;
            return root == null || root == subtree ? Transform.Identity : root.TransformToDescendant(subtree);
        }

        private static List<UIElement> HitTest(UIElement subtree, HitTestParameters parameters)
        {
            var result = new List<UIElement>();
            VisualTreeHelper.HitTest(subtree, null, hit =>
            {
                // The hit visual and its ancestors up to the subtree all lie under the point.
                for (var node = hit.VisualHit; node != null; node = VisualTreeHelper.GetParent(node))
                {
                    var element = node as UIElement;
                    if (element != null && !result.Contains(element))
                        result.Add(element);
                    if (node == subtree)
                        break;
                }
                return HitTestResultBehavior.Continue;
            }, parameters);
            return result;
        }

        /// <summary>
        /// Reads a property that the type does not make public (WPF keeps some bounds that way).
        /// </summary>
        public static object GetPrivatePropertyValue(object target, string name)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return property == null ? null : property.GetValue(target, null);
        }

        public static bool IsArabicOrHebrew(char c)
        {
            return (c >= '\u0590' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F')
                || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        public static bool IsArabicOrHebrew(string text)
        {
            if (text == null) return false;
            foreach (char c in text)
            {
                if (IsArabicOrHebrew(c)) return true;
            }
            return false;
        }

        public static bool IsSpreadsheet(FixedDocumentPageInfo pageInfo)
        {
            return pageInfo.InputFormat == DocumentConversion.InputFormat.Xls || pageInfo.InputFormat == DocumentConversion.InputFormat.XlsX;
        }
    }
}
