using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion.Output.Highlighting;
using RallaRen.Silverlight;
using RallaRen.Thumbnails.Engine;

namespace RallaRen.Thumbnails.WPFRenderer
{
    /// <summary>
    /// Draws in-memory pages through FixedDocumentPage into images, and tags search terms in a
    /// page's HTML.
    /// </summary>
    internal static class ThumbnailGeneratorImpl
    {
        public static MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, PageRenderingOptions renderingOptions, bool handleRotation)
        {
            return Render(inMemoryPage, containerWidth, containerHeight, renderingOptions, handleRotation, null, true);
        }

        public static MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, List<HighlightInfo> highlightTerms, bool compress)
        {
            return Render(inMemoryPage, containerWidth, containerHeight, null, true, highlightTerms, compress);
        }

        /// <summary>
        /// Fits the page into the container (a zero side leaves that side free; both zero keeps the
        /// page size) and returns it as PNG, or BMP when not compressing. With handleRotation a
        /// page marked as rotated is turned upright.
        /// </summary>
        private static MemoryStream Render(Page inMemoryPage, int containerWidth, int containerHeight, PageRenderingOptions renderingOptions, bool handleRotation, List<HighlightInfo> highlightTerms, bool compress)
        {
            var output = new MemoryStream();
            WPFUtils.RunActionInWpfContext(() =>
            {
                using (var page = new FixedDocumentPage(renderingOptions))
                {
                    using (var reader = XmlReader.Create(new StringReader(inMemoryPage.PageXml)))
                    {
                        page.Load(reader, WPFUtils.GetResourceMap(inMemoryPage));
                    }
                    if (highlightTerms != null && page.PageObject != null)
                    {
                        foreach (var term in highlightTerms)
                            page.PageObject.HighlightRange(term.StartIndex, term.Length, term.Color);
                        page.UpdatePageLayout();
                    }

                    var size = page.RenderSize;
                    double scale = Scale(size, containerWidth, containerHeight);
                    int width = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
                    int height = Math.Max(1, (int)Math.Ceiling(size.Height * scale));

                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        var bounds = new Rect(0, 0, width, height);
                        dc.DrawRectangle(Brushes.White, null, bounds);
                        dc.DrawRectangle(new VisualBrush(page), null, bounds);
                    }
                    var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(visual);

                    BitmapSource image = bitmap;
                    if (handleRotation && page.RotateMode != RotateMode.None)
                    {
                        double angle = page.RotateMode == RotateMode.Clockwise ? 90 : page.RotateMode == RotateMode.CounterClockwise ? 270 : 180;
                        image = new TransformedBitmap(bitmap, new RotateTransform(angle));
                    }

                    BitmapEncoder encoder = compress ? (BitmapEncoder)new PngBitmapEncoder() : new BmpBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(output);
                }
            });
            output.Position = 0;
            return output;
        }

        private static double Scale(Size size, int containerWidth, int containerHeight)
        {
            if (size.Width <= 0 || size.Height <= 0) return 1;
            if (containerWidth > 0 && containerHeight > 0) return Math.Min(containerWidth / size.Width, containerHeight / size.Height);
            if (containerWidth > 0) return containerWidth / size.Width;
            if (containerHeight > 0) return containerHeight / size.Height;
            return 1;
        }

        /// <summary>
        /// Wraps the page-text ranges of the terms in spans whose classes are the terms' tags.
        /// Occurrences give a start in the page text and a length. The text of the HTML is walked
        /// in step with the page text (white space may differ between the two), and a span is
        /// closed and reopened wherever the set of active tags changes or a markup tag intervenes.
        /// </summary>
        public static string TagTerms(Page page, List<WordEntry> tagIndex, string pageHtml)
        {
            var tags = tagIndex.SelectMany(w => w.OccurrenceInfo.Select(o => new TagInfo(o.StartIndex, o.StartIndex + o.EndIndex, w.Tags))).ToList();
            if (tags.Count == 0) return pageHtml;

            string pageText = page.GetPageTextForTagging();
            var result = new StringBuilder(pageHtml.Length + tags.Count * 64);
            int textPos = 0;
            string openClasses = null;
            int i = 0;
            while (i < pageHtml.Length)
            {
                char c = pageHtml[i];
                if (c == '<')
                {
                    int end = pageHtml.IndexOf('>', i);
                    if (end < 0) end = pageHtml.Length - 1;
                    string markup = pageHtml.Substring(i, end - i + 1);
                    bool raw = markup.StartsWith("<script", StringComparison.OrdinalIgnoreCase) || markup.StartsWith("<style", StringComparison.OrdinalIgnoreCase);
                    CloseSpan(result, ref openClasses);
                    result.Append(markup);
                    i = end + 1;
                    if (raw)
                    {
                        // Script and style bodies are not page text.
                        int close = pageHtml.IndexOf("</", i, StringComparison.Ordinal);
                        if (close < 0) close = pageHtml.Length;
                        result.Append(pageHtml, i, close - i);
                        i = close;
                    }
                    continue;
                }

                // One character of HTML text, an entity counting as one.
                int next = i + 1;
                string htmlChar = c.ToString();
                if (c == '&')
                {
                    int semi = pageHtml.IndexOf(';', i);
                    if (semi > i && semi - i <= 10)
                    {
                        htmlChar = WebUtility.HtmlDecode(pageHtml.Substring(i, semi - i + 1));
                        next = semi + 1;
                    }
                }
                // Keep the page text position on the same character.
                while (textPos < pageText.Length && char.IsWhiteSpace(pageText[textPos]) && !char.IsWhiteSpace(htmlChar[0]))
                    textPos++;
                bool matches = textPos < pageText.Length && pageText[textPos] == htmlChar[0];

                string classes = matches ? ActiveTags(tags, textPos) : null;
                if (classes != openClasses)
                {
                    CloseSpan(result, ref openClasses);
                    if (classes != null)
                    {
                        result.Append("<span class=\"").Append(classes).Append("\">");
                        openClasses = classes;
                    }
                }
                result.Append(pageHtml, i, next - i);
                if (matches) textPos++;
                i = next;
            }
            CloseSpan(result, ref openClasses);
            return result.ToString();
        }

        private static string ActiveTags(List<TagInfo> tags, int position)
        {
            var active = tags.Where(t => t.StartIndex <= position && position < t.EndIndex).SelectMany(t => t.Tags).Distinct().ToList();
            return active.Count == 0 ? null : string.Join(" ", active);
        }

        private static void CloseSpan(StringBuilder result, ref string openClasses)
        {
            if (openClasses != null) result.Append("</span>");
            openClasses = null;
        }

        /// <summary>
        /// The page text the occurrences were counted in (the fast text of the page XML).
        /// </summary>
        private static string GetPageTextForTagging(this Page page)
        {
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
                PageTextHelper.XslTransform.Transform(new System.Xml.XPath.XPathDocument(new StringReader(page.PageXml)), new System.Xml.Xsl.XsltArgumentList(), writer);
            return sb.ToString();
        }
    }
}
