/*
 * Builds one Document from preview entries. The constructor registers a shared font resource.
 * AddImages then takes each entry in order and adds an image resource, a size record for it and a
 * page that shows the image inside a fixed margin, with the entry's OCR XML appended. The font and
 * the images draw their resource ids from one counter, so ids never clash, and pages are numbered
 * by a separate counter. Callers read Document after AddImages.
 */
using System.Collections.Generic;
using System.Drawing;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using System.Linq;
using System.Text;
using System.Xml;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    // Creates a fixed document from multiple (1+) images, one page per image.
    internal class PreviewAssembler
    {
        public PreviewAssembler(string fileName)
        {
            // create a new document
            m_Doc = new Document(fileName);

            // create a font
            int fontResIndex = m_ImgIndexGen.NewItemIndex();
            // The font takes the first value of the image counter, id "0", so images get "1", "2"
            // and so on.
            string fontResId = MakeResourceId(fontResIndex);
            Resource fontRes = MakeResource(fontResId);
            m_Doc.Resources.Add(fontResId, fontRes);
            m_ocrFontId = fontResId;
        }

        /// <summary>
        /// Serializes a font-resource element for the default layout font. The ascent and em height
        /// are in font design units, so the size of 10 does not affect them. The XML is stored as
        /// UTF-8 bytes.
        /// </summary>
        static Resource MakeResource(string resId)
        {
            var strBld = new StringBuilder();
            var strtFr = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment                
            };
            // Fragment conformance lets the writer emit a lone element without an XML declaration.
            using (XmlWriter wrtr = XmlWriter.Create(strBld, strtFr))
            {
                wrtr.WriteStartElement("font-resource");
                Font fnt = new Font(LayoutInfo.DefaultFontName, 10);
                wrtr.WriteAttributeString("key", resId);
                wrtr.WriteAttributeString("font-family", fnt.Name);
                wrtr.WriteAttributeString("font-weight", "normal");
                wrtr.WriteAttributeString("font-style", "normal");
                wrtr.WriteAttributeString("font-ascent", fnt.FontFamily.GetCellAscent(FontStyle.Regular).ToString());
                wrtr.WriteAttributeString("font-emSquare", fnt.FontFamily.GetEmHeight(FontStyle.Regular).ToString());
                wrtr.WriteEndElement();
                wrtr.Flush();
            }
            var bytes = Encoding.UTF8.GetBytes(strBld.ToString());
            return new Resource(resId, ResourceType.FontReference, bytes);
        }

        /// <summary>
        /// Each entry uses one id from the image counter. Calling this again keeps counting, so
        /// later pages never reuse an id.
        /// </summary>
        public void AddImages(IEnumerable<ImagePreviewData> imgDataList)
        {
            foreach (var img in imgDataList)
            {
                int newIndex = m_ImgIndexGen.NewItemIndex();
                string newId = MakeResourceId(newIndex);
                Resource imgRes = CreateResource(img, newId);
                m_Doc.Resources.Add(newId, imgRes);
                // Records the pixel size under the same id as the resource.
                m_Doc.ImageResourceInfo.Add(newId, img.Width, img.Height, Rectangle.Empty);

                // create new page
                Page page = CreatePage(img, imgRes);
                m_Doc.Pages.Add(page);
            }
        }

        /// <summary>
        /// The page owns its image resource and references both that image and the font registered
        /// in the constructor.
        /// </summary>
        Page CreatePage(ImagePreviewData imgData, Resource res)
        {
            // draw the page
            string pageXml = CreatePageXml(imgData, res.Id);

            // create a page
            Page page = new Page(m_PageIndexGen.NewItemIndex(), pageXml);
            page.AddResource(res);
            page.AddResourceRef(res.Id);
            page.AddResourceRef(m_ocrFontId);
            return page;
        }

        /// <summary>
        /// The page size is the image size plus the margin on every side, and the image is drawn at
        /// the margin. For an 800 by 600 image and a margin of 10, page-width is 820 and
        /// page-height is 620, and the drawing sits at x 10, y 10 with a size of 800 by 600.
        /// </summary>
        private string CreatePageXml(ImagePreviewData imgData, string resId)
        {
            var strBld = new StringBuilder();
            var strtFr = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment                
            };
            using (XmlWriter wrtr = XmlWriter.Create(strBld, strtFr))
            {
                int pageWidth = imgData.Width;
                int pageHeight = imgData.Height;
                int margin = DEFAULT_MARGIN;
                string ocrXml = imgData.OcrXml;

                wrtr.WriteStartElement("page", GlobalConstants.FixedDocumentNamespace);
                wrtr.WriteAttributeString("text-retrieval-strategy", "fast");
                wrtr.WriteAttributeString("file-type", "img");
                wrtr.WriteAttributeString("page-width", (pageWidth + 2 * margin).ToString());
                wrtr.WriteAttributeString("page-height", (pageHeight + 2 * margin).ToString());
                wrtr.WriteAttributeString("page-margin", margin.ToString());

                wrtr.WriteStartElement("drawing");
                wrtr.WriteAttributeString("x", margin.ToString());
                wrtr.WriteAttributeString("y", margin.ToString());
                wrtr.WriteAttributeString("width", pageWidth.ToString());
                wrtr.WriteAttributeString("height", pageHeight.ToString());
                wrtr.WriteAttributeString("pos", "absolute");
                wrtr.WriteAttributeString("h-relative-to", "page");
                wrtr.WriteAttributeString("v-relative-to", "page");

                wrtr.WriteStartElement("img");
                wrtr.WriteAttributeString("width", pageWidth.ToString());
                wrtr.WriteAttributeString("height", pageHeight.ToString());
                wrtr.WriteAttributeString("src", resId);
                wrtr.WriteEndElement();  // img

                wrtr.WriteEndElement();  // drawing

                // The OCR XML is written raw, unchecked and unescaped, after the drawing inside
                // the page element, so it must itself be well-formed for the page XML to be valid.
                if (!string.IsNullOrEmpty(ocrXml))
                {
                    wrtr.WriteRaw(ocrXml);
                }

                wrtr.WriteEndElement();  // page

                wrtr.Flush();

                // The writer was flushed above, so the builder already holds the complete
                // fragment.
                return strBld.ToString();

            }
        }

        static Resource CreateResource(ImagePreviewData imgData, string resId)
        {
            return new Resource(resId, ResourceType.Image, imgData.Bytes);
        }

        private string MakeResourceId(int index)
        {
            return index.ToString();
        }

        public Document Document
        {
            get { return m_Doc; }
        }
        
        /// <summary>
        /// The counter starts at -1, so the first NewItemIndex returns 0, and each later call
        /// returns one more than the last.
        /// </summary>
        class ItemIndexGenerator
        {
            public int NewItemIndex()
            {
                return ++m_CurrentItem;
            }

            int m_CurrentItem = -1;
        }

        Document m_Doc;
        ItemIndexGenerator m_ImgIndexGen = new ItemIndexGenerator();
        ItemIndexGenerator m_PageIndexGen = new ItemIndexGenerator();
        /// <summary>
        /// Id of the font resource, added to every page's references.
        /// </summary>
        readonly string m_ocrFontId;

        private const int DEFAULT_MARGIN = 10;
    }
}
