/*
 * Draws a stamp annotation from its appearance stream. Process stores the page height, and the
 * detailed Paint overload uses it to map the stream's bounding box onto the annotation rectangle.
 * It then runs a page content processor that writes to the given XmlWriter. Process must come
 * first.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
namespace RallaRen
{
    class StampAnnotation : AnnotationObject
    {
        float m_PageHeight;

        public StampAnnotation(DictionaryObject obj, PDFDocument document)
                                                  : base(obj, document)
        { }

        public override void Process(ResourcesHandler resourceHandler, Document outputDocument, float pageHeight, ConcurrentDictionary<int, List<string>> pageBookmarksMap, int pageIndex)
        {
            m_PageHeight = pageHeight;
        }

        public override void Paint(XmlWriter pen)
        { }

        public override void Paint(XmlWriter pen, PageContentProcessor annotationProcessor, Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            PDFResources resources = new PDFResources(m_Document, AppearanceStreamResources);
            // Scales the bounding box to the rectangle and shifts it: with page height 800, Rect.Y
            // 100, BBox.Y 0 and Rect.Height 50, the vertical offset is -(800 - 100 - 50) = -650.
            System.Drawing.Drawing2D.Matrix mx = new System.Drawing.Drawing2D.Matrix((float)m_Rect.Width / (float)m_BBox.Width, 0, 0, (float)m_Rect.Height / (float)m_BBox.Height, m_Rect.X - m_BBox.X, -(m_PageHeight - (m_Rect.Y - m_BBox.Y) - m_Rect.Height));
            PageContentProcessor processor = new PageContentProcessor(AppearanceStreamContent, m_Document, resources, new Dictionary<string, List<string>>(), mx);
            
            processor.Process(pen, m_Rect.Height, m_Rect.Width, document, resourceHandler, profile, ss, pageIndex);
        }
    }
}
