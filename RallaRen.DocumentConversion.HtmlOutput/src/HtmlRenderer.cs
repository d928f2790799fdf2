using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Silverlight;
using RallaRen.Thumbnails.WPFRenderer;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Renders one fixed page to an HTML fragment. The page XML is read into a list of elements;
    /// simple pages become HTML elements (OmConverter, HtmlPage), while pages that are pre-OCRed,
    /// clipped or too large fall back to a picture of the page with the text laid over it.
    /// The fragment links the page style and script; images go into outResources under their
    /// file name, and the page refers to them below resourcePrefix.
    /// </summary>
    public static class HtmlRenderer
    {
        private const string ResourcePrefixKey = "ResourcePrefix";

        /// <summary>
        /// Collect garbage after each page (WPF rendering leaves large objects behind).
        /// </summary>
        public static bool PerformGCCollect { get; set; }

        /// <summary>
        /// Always draw the page through the WPF renderer (picture plus text), never as HTML
        /// elements.
        /// </summary>
        public static bool ForceInternalRendering { get; set; }

        public static void ConvertSinglePage(Page page, string resourcePrefix, string styleHref, string jsRelativePath, Stream content, Dictionary<string, byte[]> outResources, Stream outputStream = null)
        {
            var paths = new Dictionary<string, string> { { ResourcePrefixKey, resourcePrefix } };
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            Exception error = null;
            WPFUtils.RunActionInWpfContext(() =>
            {
                // The page is written on a thread of its own: with the invariant culture, the
                // numbers in its CSS, SVG and chart script keep a decimal point.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                try
                {
                    var pgInfo = new FixedDocumentPageInfo();
                    List<FixedXmlElement> elements;
                    using (var fixedPage = new FixedDocumentPage(null))
                    using (var parser = new XmlSAXParser(fixedPage, WPFUtils.GetResourceMap(page), new PageRenderingOptions { PageRenderMode = PageRenderMode.HtmlOnly }))
                    using (var reader = XmlReader.Create(new StringReader(page.PageXml)))
                    {
                        elements = parser.ParseXml(reader, pgInfo);
                    }

                    var options = new HtmlOptions(pgInfo);
                    using (var writer = XmlWriter.Create(content, settings))
                    {
                        if (styleHref != null) HtmlUtils.WriteCssLink(writer, styleHref);
                        if (jsRelativePath != null) HtmlUtils.WriteJSLink(writer, jsRelativePath);
                        if (!options.UseFallbackMethod && !ForceInternalRendering)
                        {
                            new OmConverter().ConvertFixedToOm(elements, pgInfo, page, paths, outResources).Write(writer);
                        }
                        else
                        {
                            WriteFallbackPage(writer, page, options, paths, outResources);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            if (PerformGCCollect)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            if (error != null)
                throw new UnexpectedErrorException("Html output engine (HtmlRenderer) ", error);
        }

        /// <summary>
        /// The page drawn as one picture, with its text as positioned spans on top (transparent
        /// unless the options make it visible).
        /// </summary>
        private static void WriteFallbackPage(XmlWriter writer, Page page, HtmlOptions options, Dictionary<string, string> paths, Dictionary<string, byte[]> outResources)
        {
            byte[] picture = new ThumbnailGenerator().MakeThumbnailFromPage(page, 0, 0, (PageRenderingOptions)null, false).ToArray();
            var img = new HtmlTag("img");
            img.AddAttribute("src", MakeImageResource(picture, GetPageNumber(page), 0, paths, outResources));
            img.AddAttribute("style", "position:absolute;left:0px;top:0px;");
            img.StartTag(writer);
            img.EndTag(writer);

            using (var fixedPage = new FixedDocumentPage(options.RenderingOptions))
            {
                using (var reader = XmlReader.Create(new StringReader(page.PageXml)))
                {
                    fixedPage.Load(reader, WPFUtils.GetResourceMap(page));
                }
                TextExtractionAlgorithm.WriteTextElementsFromVisualTree(writer, fixedPage, options.FallbackTextVisible);
            }
        }

        /// <summary>
        /// Stores the image bytes as "page{pageNumber}_img{number}" with an extension from the
        /// bytes' signature, and returns the URL the page uses for it.
        /// </summary>
        public static string MakeImageResource(byte[] bytes, int pageNumber, int number, Dictionary<string, string> paths, Dictionary<string, byte[]> outResources)
        {
            string name = string.Format("page{0}_img{1}{2}", pageNumber, number, ImageExtension(bytes));
            outResources[name] = bytes;
            string prefix;
            paths.TryGetValue(ResourcePrefixKey, out prefix);
            return string.IsNullOrEmpty(prefix) ? name : prefix + "/" + name;
        }

        /// <summary>
        /// One-based number of the page.
        /// </summary>
        public static int GetPageNumber(Page page)
        {
            return page.PageIndex + 1;
        }

        private static string ImageExtension(byte[] bytes)
        {
            if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G') return ".png";
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8) return ".jpg";
            if (bytes.Length >= 3 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F') return ".gif";
            if (bytes.Length >= 2 && bytes[0] == 'B' && bytes[1] == 'M') return ".bmp";
            return ".img";
        }
    }

    /// <summary>
    /// Resources of an in-memory page in the form the page renderer reads.
    /// </summary>
    public static class WPFUtilsOutput
    {
        public static Silverlight.ResourceMap GetResourceMap(Page page)
        {
            return WPFUtils.GetResourceMap(page);
        }
    }
}
