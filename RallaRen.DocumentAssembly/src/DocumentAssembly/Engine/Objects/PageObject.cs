/*
 * Holds a page's size, margin, background brush, and the document name and page index used for
 * reporting. It writes the page's top-level objects in order, reserving each one's layout height
 * with the export context.
 */
using DocumentFormat.OpenXml;
using System.Drawing;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class PageObject : BaseObject
    {
        /// <summary>
        /// The width of this page in PostScript points.
        /// </summary>
        private double m_pageWidth;

        /// <summary>
        /// The height of this page in PostScript points.
        /// </summary>
        private double m_pageHeight;
        private double m_pageMargin;
        private bool m_hasZIndexSet;
        private bool m_hasAlignedDrawings;

        /// <summary>
        /// DocumentName and PageIndex are what ProcessUnrenderedOject reports when it adds an
        /// invalid object.
        /// </summary>
        private string m_document_name;
        private string m_page_index;
        public string DocumentName
        {
            get { return m_document_name; }
            set { m_document_name = value; }
        }
        public string PageIndex
        {
            get { return m_page_index; }
            set { m_page_index = value; }
        }
        public double PageWidth { get { return m_pageWidth; } set { m_pageWidth = value; } }
        public double PageHeight { get { return m_pageHeight; } set { m_pageHeight = value; } }
        public double PageMargin { get { return m_pageMargin; } set { m_pageMargin = value; } }
        public bool HasZIndexSet { get { return m_hasZIndexSet; } }
        public bool HasAlignedDrawings { get { return m_hasAlignedDrawings; } }
        public Brush Background { get { return m_background; } set { m_background = value;} }
        /// <summary>
        /// Pages start with a white background until Background is set.
        /// </summary>
        Brush m_background = new SolidBrush(Color.White);
        public override void Write(DocumentExportContext ctx, OpenXmlElement xmlElement)
        {
            foreach (BaseObject obj in Children)
            {
                // The order is write, then ConsumeLayoutSpace with the object's layout height,
                // then OnEndTopLevelObject, so the space is reserved before the next object is
                // written.
                obj.Write(ctx, xmlElement);
                ctx.ConsumeLayoutSpace(obj);
                ctx.OnEndTopLevelObject(obj);
            }
        }
    }
}
