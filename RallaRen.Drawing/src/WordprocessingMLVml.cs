/*
 * Wraps a VML drawing element in one of two delegates, an image or a shape, chosen once in the
 * constructor. Convert and Draw are forwarded to the chosen delegate. After drawing, the
 * delegate's bounding box, drawing attributes and z-index are copied onto this element so that
 * callers read them from here.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

using RallaRen.VML;
using RallaRen.DocumentConversion.Output.Xml;
using RallaRen.DocumentConversion.Output;

using V = DocumentFormat.OpenXml.Vml;

namespace RallaRen
{
    internal class WordprocessingMLVml : DrawingElementBase
    {
        private VMLShape m_shape;
        private VMLImage m_image;

        private WordprocessingMLVmlType m_vmlType = WordprocessingMLVmlType.Unknown;

        public WordprocessingMLVml(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            // This subtracts the number of w:pict elements from the number of image-data elements
            // that carry a relationship id. A positive difference selects the image path: 2 and 1
            // give 1, which means image, while 1 and 1 give 0, which means shape.
            if (_rootDrawingElement.Descendants<V.ImageData>().Count(x=> x.RelationshipId != null)- _rootDrawingElement.Descendants<W.Picture>().Count() > 0)
            {
                m_vmlType = WordprocessingMLVmlType.VMLImage;
            }
            else
            {
                m_vmlType = WordprocessingMLVmlType.VMLShape;
            }

            if (_foreignDocumentHandler != null)
            {
                HyperlinkHandler = new DocxHyperlinkHandler(_foreignDocumentHandler);
            }

            // Only the delegate that matches the chosen kind is created. The other field stays
            // null, and Convert and Draw touch only the matching one.
            switch (m_vmlType)
            {
                case WordprocessingMLVmlType.VMLImage:
                    m_image = new VMLImage(_rootDrawingElement, _foreignDocumentHandler);
                    break;
                case WordprocessingMLVmlType.VMLShape:
                    m_shape = new VMLShape(_rootDrawingElement, _foreignDocumentHandler);
                    break;
            }
        }

        public override void Convert()
        {
            try
            {

                if (m_vmlType == WordprocessingMLVmlType.Unknown)
                {
                    return;
                }

                switch (m_vmlType)
                {
                    case WordprocessingMLVmlType.VMLImage:
                        {
                            m_image.Convert();
                        }
                        break;
                    case WordprocessingMLVmlType.VMLShape:
                        {
                            m_shape.Convert();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Delegate failures are rethrown wrapped in UnexpectedErrorException with a DOCX
                // drawing context message.
                throw new UnexpectedErrorException("DOCX drawing converter ", ex);
            }

        }

        public override void Draw(XmlWriter pen)
        {
            if (m_vmlType == WordprocessingMLVmlType.Unknown)
            {
                return;
            }

            switch (m_vmlType)
            {
                case WordprocessingMLVmlType.VMLImage:
                    {
                        m_image.Draw(pen);
                        // The values are copied after the delegate has drawn, so they reflect its
                        // state once drawing is done.
                        BoundingBox = m_image.BoundingBox;
                        m_drawingAttributes = m_image.DrawingAttributes;
                        ZIndex = m_image.ZIndex;
                    }
                    break;

                case WordprocessingMLVmlType.VMLShape:
                    {
                        m_shape.Draw(pen);
                        BoundingBox = m_shape.BoundingBox;
                        m_drawingAttributes = m_shape.DrawingAttributes;
                        ZIndex = m_shape.ZIndex;
                    }
                    break;
            }
        }
    }
}
