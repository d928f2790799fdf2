using System.Xml;
using System.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office.Drawing;
using DocumentFormat.OpenXml.Office2010.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    /// <summary>
    /// Content handler for slide text: resolves theme colors through the color map and writes text
    /// bodies into given layout boxes.
    /// </summary>
    internal class PptXContentHandler : PptXObjectConverter, IHostDocumentContentHandler
    {
        private SchemeColorHandler m_schemeColorHandler;
        private PptxResourceHandler m_resourcesHandler;
        private PptXThemeResolver m_themeResolver;

        public PptXContentHandler(ThemePart themePart, PptxResourceHandler resourcesHandler, OpenXmlElement colorMap, IPptXObjectConverter parent, RallaRen.DocumentConversion.SmartArtFallback smartArtFallback) : base(null, parent)
        {
            m_parent = parent;
            m_themeResolver = new PptXThemeResolver(themePart, colorMap);
            m_schemeColorHandler = m_themeResolver.SchemeColorHandler;
            m_resourcesHandler = resourcesHandler;
            // With no resource handler from the caller, a private one is created so
            // ResourcesHandler is never null.
            if (resourcesHandler == null)
            {
                m_resourcesHandler = new PptxResourceHandler(smartArtFallback);
            }
        }

        /// <summary>
        /// This gets called when a text block is found based on the layout
        /// information.
        /// </summary>
        /// <param name="hostDocumentElement">The associated OpenXmlElement of the TextBlock.</param>
        /// <param name="xmlWriter">The XmlWriter.</param>
        /// <param name="bBox">The boundary Box for this TextBlock.</param>
        public void WriteHostDocumentContent
        (
                            OpenXmlElement hostDocumentElement, 
                            XmlWriter xmlWriter,
                            RectangleF bBox)
        {
            OpenXmlElementType hostElementType = OpenXmlUtil.GetElementType(hostDocumentElement);

            // Only text bodies are handled here; anything else is ignored.
            // Create a new Text Block converter and write it.
            if (hostElementType == OpenXmlElementType.PresentationTextBody || hostElementType == OpenXmlElementType.DrawingTextBody)
            {
                TextBodyConverter mdocPara = new TextBodyConverter(hostDocumentElement, false, this);
                mdocPara.Parent = this;
                mdocPara.ContentHandler = this;
                // Conversion runs before the layout area is set, so converting does not depend on
                // the box; only Write uses it.
                mdocPara.Convert();
                
                // The final argument 0 is passed as given; X, Y, width and height are copied
                // straight from the box.
                LayoutArea tbLa = new LayoutArea(bBox.X, bBox.Y, bBox.Width, bBox.Height, 0);
                mdocPara.LayoutArea = tbLa;

                mdocPara.Write(xmlWriter); //Write everything to XML.
            }
        }
        
        /// <summary>
        /// Helper function for checking if an element is a paragraph.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a paragraph.</returns>
        public static bool IsParagraph(OpenXmlElement element)
        {
            // Exact type comparison: derived types do not match, unlike an "is" check.
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Paragraph)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a run.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a run.</returns>
        public static bool IsRun(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Run)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a table.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a table.</returns>
        public static bool IsTable(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Table)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a TextBody.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a TextBody.</returns>
        public static bool IsTextBody(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.TextBody)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a Field.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a Field.</returns>
        public static bool IsField(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Field)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a Picture.
        /// </summary>
        /// <param name="element">The element to check..</param>
        /// <returns>Returns true if it's a Picture.</returns>
        public static bool IsPicture(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Presentation.Picture)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function for checking if an element is a Shape.
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <returns>Returns true if it's a shape.</returns>
        public static bool IsShape(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Presentation.Shape)))
            {
                return true;
            }
            return false;
        }

        public static bool IsGraphicFrame(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Presentation.GraphicFrame)))
            {
                return true;
            }
            return false;
        }

        public static bool IsGroupShape(OpenXmlElement element)
        {
            if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Presentation.GroupShape)))
            {
                return true;
            }
            return false;
        }

        public PptXThemeResolver ThemeResolver
        {
            get
            {
                return m_themeResolver;
            }
            set
            {
                m_themeResolver = value;
            }
        }

        public ISchemeColorHandler SchemeColorHandler
        {
            get 
            {
                return m_schemeColorHandler;
            }
        }

		public bool UseNewGroupingLogic
		{
			get 
			{
				// Always true for presentation content.
				return true;
			}
		}

        public MainDocumentPart GetDocumentPart()
        {
            // Presentations have no main document part, so this is always null.
            return null;
        }

        public HyperlinkHandler HyperlinkHandler { get; set; }

        public HostDocumentContentType DocumentType
        {
            get { return HostDocumentContentType.PptX; }
        }

        public IDocumentResourceHandler ResourcesHandler
        {
            get { return m_resourcesHandler; }
        }

    }    
}
