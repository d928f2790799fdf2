using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RallaRen.Silverlight;
using WPFRenderer;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;

namespace RallaRen.WPF
{
    /// <summary>
    /// Base class for items about to be included in the ebook output.
    /// </summary>
    public abstract class VisualElement
    {
        public int OrderId { get; set; }

        public long ZIndex { get; set; }

        public FrameworkElement Visual { get; set; }
        
        public Rect RelativeRect { get; set; }

        public void ProcessHyperlinkInfo(UIElementObject parentObj)
        {
            HyperlinkInfo = new HyperlinkInfo(parentObj);
        }

        public HyperlinkInfo HyperlinkInfo { get; set; }
    }

    /// <summary>
    /// Class for items which can be exported directly as image.
    /// </summary>
    public class RasterElement : VisualElement
    {
        public RasterElement(FrameworkElement visual, byte[] rasterBytes, Rect relativeRect)
        {
            Visual = visual;
            RasterBytes = rasterBytes;
            RelativeRect = relativeRect;
        }

        public byte[] RasterBytes { get; set; }
    }

    /// <summary>
    /// Class for images.
    /// </summary>
    public class ImageElement : RasterElement
    {
        public ImageElement(FrameworkElement visual, byte[] imageBytes, Rect relativeRect) : base(visual, imageBytes, relativeRect)
        {
        }
    }

    /// <summary>
    /// Hyperlink information
    /// </summary>
    public class HyperlinkInfo
    {
        public HyperlinkInfo(UIElementObject parentObj)
        {
            if (!String.IsNullOrEmpty(parentObj.Href))
            {
                Href = parentObj.Href;
                IsHyperlink = true;
            }
            IsLocal = parentObj.HrefTarget == "internal";
        }

        public bool IsHyperlink { get; set; }

        public bool IsLocal { get; set; }

        public string Href { get; set; }
    }

    /// <summary>
    /// Class for items which can be exported as text or links.
    /// </summary>
    public class TextElement : VisualElement
    {
        public TextElement(Text textObj, Rect relativeRect)
        {
            Visual = textObj.VisualElement;
            RelativeRect = relativeRect;
            ProcessHyperlinkInfo(textObj);
            TextId = ((ISelectable)textObj).Id;
        }

        public string Href {get; private set; }
        public int TextId { get; private set; }
    }

    /// <summary>
    /// Class for bookmarks.
    /// </summary>
    public class BookmarkElement : VisualElement
    {
        private string m_name;
        public string Name { get { return m_name; } set { m_name = value; } }

        private string m_id;
        public string Id { get { return m_id; } set { m_id = value; } }

        public BookmarkElement(string id, string name)
        {
            m_id = id;
            m_name = name;
        }

        public BookmarkElement(BookmarkObject bookmarkObject)
        {
            m_id = bookmarkObject.Id;
            m_name = bookmarkObject.Name;
        }
    }

    /// <summary>
    /// Gives a back-to-front order: a higher z-index sorts later, and so draws above.
    /// </summary>
    internal class ZIndexComparer : IComparer<VisualElement>
    {
        /// <summary>
        /// Do lexigraphic comparison of z-index / order id.
        /// z-index is higher priority than order id.
        /// Typical expected comparison results: (-1, 1, 0).
        /// </summary>
        /// <param name="k1">z-index / order id pair</param>
        /// <param name="k2">z-index / order id pair</param>
        int IComparer<VisualElement>.Compare(VisualElement k1, VisualElement k2)
        {
            if (k1.ZIndex > k2.ZIndex)
            {
                return 1;
            }
            if (k1.ZIndex == k2.ZIndex)
            {
                // Handle hyperlinks when url is embedded in text. 
                // It fixes the problem of clicking on a url string that appears under a background image 
                // (Text should be sorted before Bookmark since Bookmark obj always comes before Text under same page).
                if (BothAreText(k1, k2) || BothAreBookmark(k1, k2) || OneBookmarkAndOneText(k1, k2))
                {
                    if (k1.OrderId > k2.OrderId)
                    {
                        return 1;
                    }

                    if (k1.OrderId < k2.OrderId)
                    {
                        return -1;
                    }
                }

                // Reached for mixed pairs such as raster and text, and for text or bookmark pairs
                // with equal OrderId, where both checks fail and the result is 0.
                if (k1.OrderId > k2.OrderId)
                {
                    return -1;
                }
                if (k1.OrderId < k2.OrderId)
                {
                    return 1;
                }

                return 0;
            }
            else
            {
                // A lower z-index sorts first.
                return -1;
            }
        }

        /// <summary>
        /// Check if one is a bookmarkElement and the other is a textElement.
        /// </summary>
        /// <param name="k1">VisualElement</param>
        /// <param name="k2">VisualElement</param>
        private static bool OneBookmarkAndOneText(VisualElement k1, VisualElement k2)
        {
            return (k1 is BookmarkElement && k2 is TextElement) || (k1 is TextElement && k2 is BookmarkElement);
        }


        /// <summary>
        /// Check if both VisualElements are BookmarkElements.
        /// </summary>
        /// <param name="k1">VisualElement</param>
        /// <param name="k2">VisualElement</param>
        private static bool BothAreBookmark(VisualElement k1, VisualElement k2)
        {
            return (k1 is BookmarkElement && k2 is BookmarkElement);
        }


        /// <summary>
        /// Check if both VisualElements are TextElements.
        /// </summary>
        /// <param name="k1">VisualElement</param>
        /// <param name="k2">VisualElement</param>
        private static bool BothAreText(VisualElement k1, VisualElement k2)
        {
            return (k1 is TextElement && k2 is TextElement);
        }
    }

    /// <summary>
    /// Responsible for handling rasterizing Silverlight visual content as bitmap and extracting text
    /// </summary>
    public static class Rasterizer
    {
        /// <summary>
        /// Rasterize the view port of a page object.
        /// </summary>
        /// <param name="obj">The UI element object that is to be rasterized.</param>
        /// <param name="pgInfo">Information about the page's container</param>
        /// <returns>A collection of rasterized elements</returns>
        public static List<VisualElement> RasterizeRecursive(UIElementObject obj, FixedDocumentPageInfo pgInfo)
        {
            // OrderId grows once per element that produces output, and children are numbered
            // before their parent because they are visited first.
            int orderId = 0;
            // For a PageObject, obj itself is used; otherwise GetAncestor must find a page or this
            // line throws.
            var page = obj is PageObject ? obj.VisualElement as FixedDocumentPage : obj.GetAncestor<PageObject>().VisualElement as FixedDocumentPage;
            var res = RasterizeRecursiveImpl(obj, page, pgInfo, ref orderId);
            if (res == null)
            {
                return new List<VisualElement>();
            }
            // Without z-index information, the list stays in traversal order: each parent comes
            // before its children.
            if (pgInfo.HasZIndex)
            {
                res.Sort(new ZIndexComparer());
            }
            return res;
        }

        /// <summary>
        /// Rasterizes the given element.
        /// </summary>
        /// <param name="obj">The UI element object that is to be rasterized.</param>
        /// <param name="page">Page object that contains the obj</param>
        /// <param name="pgInfo">Information about the page's container.</param>
        /// <param name="orderId">This parameter is used to match the inserted order from the backend.</param>
        /// <returns>The list of rasterized output, or null if the given object is not rasterizable.</returns>
        private static List<VisualElement> RasterizeRecursiveImpl(UIElementObject obj, FixedDocumentPage page, FixedDocumentPageInfo pgInfo, ref int orderId)
        {
            List<VisualElement> childrenResult = null;
            foreach (UIElementObject child in obj.Children)
            {
                if (child != null)
                {
                    var rasterCell = RasterizeRecursiveImpl(child, page, pgInfo, ref orderId);
                    if (rasterCell != null)
                    {
                        if (childrenResult == null)
                        {
                            childrenResult = new List<VisualElement>();
                        }
                        childrenResult.AddRange(rasterCell);
                    }
                }
            }

            List<VisualElement> res = null;
            VisualElement cell = null;
            if (obj.IsRasterizable)
            {
                res = new List<VisualElement>();

                // Content nested inside a drawing is skipped here, since the outermost drawing
                // rasterizes it as a whole.
                if (obj.GetAncestor<DrawingObject>() == null)
                {
                    if (obj is DrawingObject)
                    {
                        var img = ExtractSimpleImage((DrawingObject)obj);
                        if (img != null)
                        {
                            // A drawing that holds just one raster image, optionally with a clip
                            // path, reuses the parsed image bytes instead of being rendered again.
                            cell = new ImageElement(img.VisualElement, img.ParsedImageBytes, new Rect());
                        }
                        else
                        {
                            cell = RasterizeElement(((DrawingObject)obj).VisualElement, page, 0, 0, true);
                        }
                    }
                    else
                    {
                        cell = RasterizeElement(obj.VisualElement, page, 0, 0, true);
                    }

                    // An empty byte array still passes this check, so an element that could not be
                    // sized keeps its opacity and gets an empty raster.
                    if (cell is RasterElement && ((RasterElement)cell).RasterBytes != null)
                    {
                        // The source visual is hidden so the live page does not draw it on top of
                        // the exported bitmap.
                        obj.VisualElement.Opacity = 0;
                        cell.OrderId = orderId;
                        cell.ProcessHyperlinkInfo(obj);
                        res.Add(cell);
                    }
                }
            }
            else if (obj is Text)
            {
                res = new List<VisualElement>();

                cell = new TextElement((obj as Text), new Rect());

                // Text is hidden in the visual, but the TextElement still carries its id and link
                // for export.
                obj.VisualElement.Opacity = 0;

                cell.OrderId = orderId;

                res.Add(cell);
            }
            else if (obj is BookmarkObject)
            {
                res = new List<VisualElement>();

                cell = new BookmarkElement((obj as BookmarkObject));

                cell.OrderId = orderId;

                res.Add(cell);
            }

            if (pgInfo.HasZIndex && cell != null)
            {
                // A page gets int.MinValue, so it sorts below all of its content.
                cell.ZIndex = ComputeZIndex(obj);
            }

            if (res != null)
            {
                if (childrenResult != null)
                {
                    res.AddRange(childrenResult);
                }
                // The counter only moves when this object produced output, so objects that produce
                // nothing take no id.
                orderId++;
                return res;
            }
            else
            {
                return childrenResult;
            }
        }

        /// <summary>
        /// Compute the z-index of a visual element.
        /// </summary>
        /// <param name="obj">The UI element object for which the z-index should be computed.</param>
        /// <returns>The z-index of the given element, or int.MinValue for a page.</returns>
        private static int ComputeZIndex(UIElementObject obj)
        {
            if (obj is PageObject)
            {
                return int.MinValue;
            }
            var zIndex = 0;
            // Walks up to the root; the outermost non-zero Panel.ZIndex wins, because later
            // ancestors overwrite the value.
            while (obj != null && obj.VisualElement != null)
            {
                var value = Panel.GetZIndex(obj.VisualElement);
                if (value != 0)
                {
                    zIndex = value;
                }
                obj = obj.Parent;
            }
            return zIndex;
        }

        /// <summary>
        /// Extract an image from a graphic resource element.
        /// </summary>
        /// <param name="obj">The Graphic Resource element from which to extract the image</param>
        /// <returns>A SilverlightImage that represents the image, or null if it is not possible</returns>
        private static SilverlightImage ExtractSimpleImage(DrawingObject obj)
        {
            // Only one child, or two children where the second is a ClipPathObject, can qualify.
            if (obj.Children.Count == 0)
            {
                return null;
            }
            if (obj.Children.Count > 2)
            {
                return null;
            }
            if (obj.Children.Count == 2 && !(obj.Children[1] is ClipPathObject))
            {
                return null;
            }
            var img = obj.Children[0] as SilverlightImage;
            if (img == null)
            {
                return null;
            }
            if (img.ImageType != ImageType.Raster)
            {
                return null;
            }
            return img;
        }

        /// <summary>
        /// Rasterizes the given element.
        /// </summary>
        /// <param name="element">The element to rasterize.</param>
        /// <param name="page">The page that the elment belongs to.</param>
        /// <param name="width">The width of the output.</param>
        /// <param name="height">The height of the output.</param>
        public static RasterElement RasterizeElement(FrameworkElement element, FixedDocumentPage page, Int32 width, Int32 height, bool compress)
        {
            var viewport = Utils.GetRelativeRect(element, page);
            // Zero-sized or undetermined elements return an empty raster instead of throwing from
            // RenderTargetBitmap.
            if (viewport == Rect.Empty || viewport.Width <= 0 || viewport.Height <= 0)
            {
                Logger.Warn(string.Format("Element of type '{0}' cannot be rasterized because its dimensions could not be determined from its contents.", element.GetType()));
                return new RasterElement(element, new byte[] { }, viewport);
            }
            Size elementSize = new Size(element.ActualWidth, element.ActualHeight);
            Size viewportSize = new Size(viewport.Width, viewport.Height);
            // Width and height of 0 mean the viewport size; otherwise the element is scaled down
            // to fit.
            var size = (width == 0 && height == 0) ? viewportSize : ComputeNewImageSize(elementSize, new Size(width, height));
            // Rounding up keeps fractional edges; a 10.2 by 3.5 size gives an 11 by 4 bitmap.
            int w = Convert.ToInt32(Math.Ceiling(size.Width));
            int h = Convert.ToInt32(Math.Ceiling(size.Height));
            if (w == 0 || h == 0)
            {
                Logger.Warn(string.Format("Element of type '{0}' cannot be rasterized because its dimensions could not be determined from its contents.", element.GetType()));
                return new RasterElement(element, new byte[] { }, viewport);
            }
            RenderTargetBitmap bmp = null;

            try
            {
                // At 96 DPI, one device-independent unit maps to one pixel.
                bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Default);

                DrawingVisual visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    var visualBrush = new VisualBrush(element);

                    visualBrush.AlignmentX = AlignmentX.Center;
                    visualBrush.AlignmentY = AlignmentY.Center;
                    // Uniform stretch keeps the aspect ratio and centers the element inside the
                    // bitmap rectangle.
                    visualBrush.Stretch = Stretch.Uniform;
                    context.DrawRectangle(visualBrush, null, new Rect(0, 0, w, h));
                }

                bmp.Render(visual);
            }
            catch(Exception e)
            {
                Logger.Warn(new UnexpectedErrorException("WPF Rasterizer", e).Message);
                // A rendering failure yields an empty raster with an empty rectangle, so callers
                // see no bytes rather than an exception.
                return new RasterElement(element, new byte[] { }, new Rect());
            }
            var imageData = ((BitmapSource)bmp);
            MemoryStream stream = null;
            try
            {
                BitmapEncoder encoder = null;
                // PNG is used when compressing and BMP otherwise.
                if (compress)
                {
                    encoder = new PngBitmapEncoder();
                    ((PngBitmapEncoder)encoder).Interlace = PngInterlaceOption.Off;
                }
                else
                {
                    encoder = new BmpBitmapEncoder();
                }
                encoder.Frames.Add(BitmapFrame.Create(imageData));
                stream = new MemoryStream();
                encoder.Save(stream);
            }
            catch (ObjectDisposedException) { }
            return new RasterElement(element, stream.ToArray(), viewport);
        }

        private static Size ComputeNewImageSize(Size image, Size container)
        {
            //save the original aspect ration to be used later
            Size newSize = new Size(image.Width, image.Height);
            //check if neither width nor height of the image is less than the allocated space for it 
            double wRatio = image.Width / container.Width;
            // Example: a 400 by 200 image in a 100 by 100 container gives ratios 4 and 2, so the
            // width becomes 100 and the height becomes 50.
            double hRatio = image.Height / container.Height;
            // scaling should only apply to images that are bigger than the panel
            if (Math.Max(wRatio, hRatio) > 1)
            {
                if (hRatio > wRatio)
                {
                    newSize.Height = container.Height;
                    newSize.Width = image.Width / hRatio;
                }
                else
                {
                    newSize.Width = container.Width;
                    newSize.Height = image.Height / wRatio;
                }
            }
            return newSize;
        }
    }
}
