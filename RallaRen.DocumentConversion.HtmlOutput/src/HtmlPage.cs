/*
 * Turns one in-memory page and its attribute dictionary into HTML. The constructor takes the
 * page's resource map, its 1-based page number and the page size and margin attributes. Callers
 * fill the three element lists, then call Write. Write emits an outer div, an optional background
 * img and an inner div styled from those sizes, then writes the back-canvas, in-flow and
 * front-canvas elements in that order through one shared rendering context. MeanColor decodes the
 * background image and averages its pixels, caching the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Silverlight;
using RallaRen.Thumbnails.WPFRenderer;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class HtmlPage : HtmlElement
    {
        #region Constructor

        /// <summary>
        /// The map, paths, output resources and page number are set before the null-attributes
        /// return, so a page with no attributes can still be written. Page-margin is read before
        /// the side margins, and any side margin resets it to 0. For example, page-margin=10 with
        /// margin-left=5 gives a uniform margin of 0, left 5 and the other sides 0.
        /// </summary>
        public HtmlPage(Dictionary<string, string> attributes, Page inMemPage, Dictionary<string, string> paths, Dictionary<string, byte[]> outResources)
            : base(attributes, null)
        {
            m_map = WPFUtilsOutput.GetResourceMap(inMemPage);
            m_paths = paths;
            m_outResources = outResources;
            m_pageNumber = inMemPage.PageIndex + 1;

            if (attributes == null)
            {
                return;
            }

            if (CheckAttributeKey("page-width"))
            {
                m_width = HtmlUtils.ParseDouble(GetAttributeValue("page-width"));
            }

            if (CheckAttributeKey("page-height"))
            {
                m_height = HtmlUtils.ParseDouble(GetAttributeValue("page-height"));
            }

            if (CheckAttributeKey("page-margin"))
            {
                m_pageMargin = HtmlUtils.ParseDouble(GetAttributeValue("page-margin"));
            }

            if (CheckAttributeKey("margin-left"))
            {
                m_marginLeft = HtmlUtils.ParseDouble(GetAttributeValue("margin-left"));
                m_pageMargin = 0;
            }

            if (CheckAttributeKey("margin-right"))
            {
                m_marginRight = HtmlUtils.ParseDouble(GetAttributeValue("margin-right"));
                m_pageMargin = 0;
            }

            if (CheckAttributeKey("margin-top"))
            {
                m_marginTop = HtmlUtils.ParseDouble(GetAttributeValue("margin-top"));
                m_pageMargin = 0;
            }

            if (CheckAttributeKey("margin-bottom"))
            {
                m_marginBottom = HtmlUtils.ParseDouble(GetAttributeValue("margin-bottom"));
                m_pageMargin = 0;
            }
        }
        
        #endregion

        #region Properties

        public double PageMargin { get { return m_pageMargin; } }

        public List<HtmlElement> InFlowElements { get { return m_elements; } }

        public List<HtmlElement> BackCanvasElements { get { return m_backCanvasElements; } }

        public List<HtmlElement> FrontCanvasElements { get { return m_frontCanvasElements; } }

        /// <summary>
        /// Computed on the first get only; later gets return the cached value. The background-image
        /// attribute must name a resource-map entry that is an ImageResource whose Src is base64
        /// text, or the lookup, cast or decode throws here, outside GetImageMeanColor's catch.
        /// </summary>
        public Color? MeanColor
        {
            get
            {
                if (!m_meanColor.HasValue)
                {
                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                    bitmapImage.BeginInit();
                    ImageResource pageBackgroundImage = (ImageResource)m_map[GetAttributeValue("background-image")];
                    bitmapImage.StreamSource = new MemoryStream(Convert.FromBase64String(pageBackgroundImage.Src));
                    bitmapImage.EndInit();
                    m_meanColor = GetImageMeanColor(bitmapImage);
                }
                return m_meanColor;
            }
        }

        #endregion

        #region Fields
        /// <summary>
        /// Write outputs these lists in the order back canvas, in-flow, front canvas, so later
        /// lists appear later in the markup.
        /// </summary>
        private readonly List<HtmlElement> m_backCanvasElements = new List<HtmlElement>();
        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();
        private readonly List<HtmlElement> m_frontCanvasElements = new List<HtmlElement>();

        private readonly double m_pageMargin;
        private readonly Silverlight.ResourceMap m_map;
        private readonly int m_pageNumber;

        // Custom page margins
        private readonly double m_marginLeft;
        private readonly double m_marginRight;
        private readonly double m_marginTop;
        private readonly double m_marginBottom;

        private Color? m_meanColor;
        private Dictionary<string, string> m_paths;
        private Dictionary<string, byte[]> m_outResources;

        private int m_chartNumber;

        /// <summary>
        /// Post-increment: the first call on a page returns 0, the next 1, and so on, so numbers
        /// are unique only within this page.
        /// </summary>
        public int GetChartNumber() { return m_chartNumber++; }

        #endregion

        #region Methods

       

        /// <summary>
        /// Called before the inner div opens, so the absolutely positioned img sits inside the
        /// outer div ahead of the page content. The image bytes go through MakeImageResource with
        /// the page number and a fixed 0, and the returned location becomes src. A Width or Height
        /// of 0 leaves that dimension out of the style.
        /// </summary>
        private void WriteBackgroundImage(XmlWriter xmlWriter)
        {
            var imgTag = new HtmlTag("img");
            
            var strStyle = new StringBuilder();
            
            string htmlResLoc = HtmlRenderer.MakeImageResource(Convert.FromBase64String(((ImageResource)m_map[GetAttributeValue("background-image")]).Src), m_pageNumber, 0, m_paths, m_outResources);

            if (Width != 0)
            {
                strStyle.AppendFormat("width:{0}px;", Width);
            }

            if (Height != 0)
            {
                strStyle.AppendFormat("height:{0}px;", Height);
            }

            strStyle.Append("position:absolute;");
            imgTag.AddAttribute("src", htmlResLoc);
            imgTag.AddAttribute("style", strStyle.ToString());
            imgTag.StartTag(xmlWriter);
            imgTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// Falls back to white for a null image, for fewer than 24 bits per pixel, and for any
        /// exception, such as the division by zero that a zero-sized image causes. The fixed
        /// offsets read the bytes of each pixel as blue, green, red. Stride is width times bytes
        /// per pixel with no padding, and x steps one pixel at a time, so a fourth byte is skipped.
        /// Example: a 2x1 32-bit image with blue bytes 10 and 30 gives sumB 40, divided by 2 is 20.
        /// </summary>
        private static Color GetImageMeanColor(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            if (bitmapImage == null)
            {
                return Colors.White;
            }

            var bitmapImageFormat = bitmapImage.Format;
            if (bitmapImageFormat.BitsPerPixel < 24)
            {
                return Colors.White;
            }

            Color returnValue;
            try
            {
                var width = bitmapImage.PixelWidth;
                var height = bitmapImage.PixelHeight;
                bitmapImageFormat = bitmapImage.Format;
                var bitExist = bitmapImageFormat.BitsPerPixel;
                var stride = (width * bitExist) / 8;
                var rawData = new byte[height * stride];
                ulong sumR = 0, sumG = 0, sumB = 0;

                bitmapImage.CopyPixels(rawData, stride, 0);
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < stride; x += (bitExist / 8))
                    {
                        sumR += rawData[(stride * y) + x + 2];
                        sumG += rawData[(stride * y) + x + 1];
                        sumB += rawData[(stride * y) + x + 0];
                    }
                }

                returnValue = new Color
                         {
                             R = (byte)(sumR / (ulong)(height * width)),
                             G = (byte)(sumG / (ulong)(height * width)),
                             B = (byte)(sumB / (ulong)(height * width))
                         };
            }
            catch (Exception)
            {
                returnValue = Colors.White;
            }

            return returnValue;
        }

        /// <summary>
        /// Content size is the page dimension minus twice the uniform margin minus the side
        /// margins. Example: page-width 800 with page-margin 20 gives width 760px. With margin-left
        /// 30 and margin-right 10 instead, the uniform margin becomes 0 and the width is still
        /// 760px. A use-min-width or use-min-height value of "true", in any letter case, writes
        /// min-width or min-height instead, so the box may grow.
        /// </summary>
        private string GetStyle()
        {
            var styleStr = new StringBuilder();

            if (CheckAttributeKey("background"))
            {
                styleStr.AppendFormat("background-color : {0} ; ", ColorHelper.GetGuaranteedRGBAFunctionColorString(GetAttributeValue("background")));
            }

            if (CheckAttributeKey("page-width"))
            {
                // The key check comes first, so GetAttributeValue is only called when
                // use-min-width is present.
                if (CheckAttributeKey("use-min-width") && GetAttributeValue("use-min-width").ToLower(CultureInfo.InvariantCulture) == "true")
                {
                    styleStr.AppendFormat("min-width :{0}px;", HtmlUtils.ParseDouble(GetAttributeValue("page-width")) - 2 * m_pageMargin - m_marginLeft - m_marginRight);
                }
                else
                {
                    styleStr.AppendFormat("width :{0}px;", HtmlUtils.ParseDouble(GetAttributeValue("page-width")) - 2 * m_pageMargin - m_marginLeft - m_marginRight);
                }
            }

            if (CheckAttributeKey("page-height"))
            { 
                if (CheckAttributeKey("use-min-height") && GetAttributeValue("use-min-height").ToLower(CultureInfo.InvariantCulture) == "true")
                {
                    styleStr.AppendFormat("min-height :{0}px;", HtmlUtils.ParseDouble(GetAttributeValue("page-height")) - 2 * m_pageMargin - m_marginTop - m_marginBottom);
                }
                else
                {
                    styleStr.AppendFormat("height :{0}px;", HtmlUtils.ParseDouble(GetAttributeValue("page-height")) - 2 * m_pageMargin - m_marginTop - m_marginBottom);
                }
            }

            styleStr.Append(MarginInfoToString(0));
            return styleStr.ToString();
        }
        /// <summary>
        /// One context is created per call, so the gradient, bounding-box and marker numbers it
        /// hands out are unique within this page. The style is built before the background image is
        /// written, but it is attached to the inner div, not the img.
        /// </summary>
        public void Write(XmlWriter xmlWriter)
        {
            var contextHTML = new HtmlRenderingContext(m_map, m_pageNumber);

            var mainDivTag = new HtmlTag("div");
            mainDivTag.AddAttribute("class", "pagecontentPG");
            mainDivTag.StartTag(xmlWriter);

            var halfLayerDivTag = new HtmlTag("div");

            if (ElementId != 0)
            {
                halfLayerDivTag.AddAttribute("id", "p" + ElementId);
            }

            halfLayerDivTag.AddAttribute("class", "pagemarginPG");

            var sTagStyle = GetStyle();

            if (CheckAttributeKey("background-image"))
            {
                this.WriteBackgroundImage(xmlWriter);
            }

            halfLayerDivTag.AddAttribute("style", sTagStyle);
            halfLayerDivTag.StartTag(xmlWriter);

            // Only the canvas lists are sorted, using HtmlElement's comparison, and in place;
            // in-flow elements keep their insertion order.
            BackCanvasElements.Sort();
            FrontCanvasElements.Sort();
            // Each element is written inside its own try, so a failing element is reported through
            // ErrorHandler and the rest of the page is still written, including the closing tags.
            foreach (var element in BackCanvasElements)
            {
                try
                {
                    element.Write(xmlWriter, contextHTML);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (HtmlPage) ", ex));
                }
            }
            foreach (var element in InFlowElements)
            {
                try
                {
                    element.Write(xmlWriter, contextHTML);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (HtmlPage) ", ex));
                }
            }

            foreach (var element in FrontCanvasElements)
            {
                try
                {
                    element.Write(xmlWriter, contextHTML);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (HtmlPage) ", ex));
                }
            }
            
            // The inner div closes before the outer one, in reverse of the order they were opened.
            halfLayerDivTag.EndTag(xmlWriter);
            mainDivTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// The overload inherited from HtmlElement always throws, because a page builds its own
        /// rendering context from its map and page number.
        /// </summary>
        [Obsolete("Use 'Write' overload with single argument instead")]
        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            throw new NotImplementedException("Use overload with single argument instead.");
        }

        #endregion
    }
}
