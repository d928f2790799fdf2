/*
 * Draws a widget annotation by replaying its appearance stream through a page content processor
 * into the given XmlWriter. Process only records the page height, which the detailed Paint
 * overload needs for its placement matrix, so Process must run before that Paint.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;


namespace RallaRen
{
    class WidgetAnnotation : AnnotationObject
    {
        /// <summary>
        /// Stays 0 until Process sets it, which would misplace the drawing vertically.
        /// </summary>
        float _pageHeight;

        public WidgetAnnotation(DictionaryObject obj, PDFDocument document)
                                            : base(obj, document)
        { }

        public override void Process(ResourcesHandler resourceHandler, Document outputDocument, float pageHeight, ConcurrentDictionary<int, List<string>> pageBookmarksMap, int pageIndex)
        {
            _pageHeight = pageHeight;
        }

        public override void Paint(XmlWriter pen)
        { }

        public override void Paint(XmlWriter pen, PageContentProcessor annotationProcessor, Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            PDFResources resources = new PDFResources(m_Document, AppearanceStreamResources);
            // Horizontal scale is Rect.Width / BBox.Width, so a 200-wide rectangle over a 100-wide
            // box doubles x; the offset flips the y position against the page height.
            System.Drawing.Drawing2D.Matrix mx = new System.Drawing.Drawing2D.Matrix((float)m_Rect.Width / (float)m_BBox.Width, 0, 0, (float)m_Rect.Height / (float)m_BBox.Height, m_Rect.X - m_BBox.X, -(_pageHeight - (m_Rect.Y - m_BBox.Y) - m_Rect.Height));
            PageContentProcessor processor = new PageContentProcessor(AppearanceStreamContent, m_Document, resources, new Dictionary<string, List<string>>(), mx);
            
            processor.Process(pen, m_Rect.Height, m_Rect.Width, document, resourceHandler, profile, ss, pageIndex);
        }


    }
}
