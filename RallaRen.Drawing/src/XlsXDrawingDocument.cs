/*
 * Drives conversion of a spreadsheet drawing element. Convert skips invalid input, tags the root
 * with an XLSX input-format annotation, converts the wrapped drawing element, and reports an error
 * when that produces no Id. Draw forwards to the same wrapped element.
 */
using System;
using System.IO.Packaging;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using DocumentFormat.OpenXml;
using X = DocumentFormat.OpenXml.Drawing.Spreadsheet;


using RallaRen.DocumentConversion.Output;

using RallaRen.DocumentConversion.Output.Xml;
using RallaRen.OpenXmlDrawingShapes;

namespace RallaRen
{
    internal class XlsXDrawingDocument : DrawingDocument
    {
        public XlsXDrawingDocument(OpenXmlElement _drawingElement, IHostDocumentContentHandler _foreignContentHandler)
            : base(_drawingElement, _foreignContentHandler)
        {
        }

        public override void Draw(XmlWriter pen)
        {
            m_drawingElementBase.Draw(pen);
        }

        public override void Convert()
        {
            if (!IsValid)
            {
                return;
            }
            // The annotation is added before conversion, so code reading it during conversion sees
            // the XLSX input format.
            m_drawingRootElement.AddAnnotation(DocumentConversion.InputFormat.XLSX);

            m_drawingElementBase.Convert();

            // A missing Id is reported through ErrorHandler rather than thrown, and Convert
            // returns normally.
            if (m_drawingElementBase.Id == null)
            {
                ErrorHandler.ReportError(new Exception("Could not parse XLSX shape"));
            }
        }
    }
}
