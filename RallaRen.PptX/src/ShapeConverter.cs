/*
 * Prepares one slide-tree element (a shape, connection shape or picture) for output as a drawing.
 * The constructor sets m_valid false for any other element type or for an element flagged hidden,
 * and Convert and Write then do nothing. Convert picks a content handler, preferring the nearest
 * SlideConverter ancestor's and otherwise the PresentationConverter's. It then builds a
 * DrawingConverter and converts the element at the stored z-index. Write draws that result, so
 * Convert must run before Write on a valid instance.
 */
using System;
using System.Xml;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    internal class ShapeConverter : PptXObjectConverter
    {
        /// <summary>
        /// Holds the result of m_drawingConverter.Convert. Both this field and the converter stay
        /// null until Convert runs, and Write uses them without a check.
        /// </summary>
        private DrawingData m_drawingData;
        private DrawingConverter m_drawingConverter;
        /// <summary>
        /// Stacking position passed to DrawingConverter.Convert. It is set once by the caller and
        /// never changed here.
        /// </summary>
        private long m_zIndex;

        public ShapeConverter(OpenXmlElement element, long zIndex, IPptXObjectConverter parent) : base(element, parent)
        {
            m_zIndex = zIndex;

            // The test compares exact runtime types, so a class derived from Shape,
            // ConnectionShape or Picture is rejected as well.
            if (element.GetType() != typeof(Shape) &&
				element.GetType() != typeof(ConnectionShape) &&
                element.GetType() != typeof(Picture))
            {
                m_valid = false;
                return;
            }

            Shape cShape = element as Shape;
            if(cShape != null)
            {
                // Every link in the chain is tested for null, so an element without non-visual
                // properties counts as visible. Only an explicit hidden value of true makes it
                // invalid.
                if (cShape.NonVisualShapeProperties != null &&
                    cShape.NonVisualShapeProperties.NonVisualDrawingProperties != null &&
                    cShape.NonVisualShapeProperties.NonVisualDrawingProperties.Hidden != null &&
                    cShape.NonVisualShapeProperties.NonVisualDrawingProperties.Hidden.HasValue &&
                    cShape.NonVisualShapeProperties.NonVisualDrawingProperties.Hidden)
                {
                    m_valid = false;
                    return;
                }
            }
            ConnectionShape cConnShape = element as ConnectionShape;
            if(cConnShape != null)
            {
                if (cConnShape.NonVisualConnectionShapeProperties != null &&
                    cConnShape.NonVisualConnectionShapeProperties.NonVisualDrawingProperties != null &&
                    cConnShape.NonVisualConnectionShapeProperties.NonVisualDrawingProperties.Hidden != null &&
                    cConnShape.NonVisualConnectionShapeProperties.NonVisualDrawingProperties.Hidden.HasValue &&
                    cConnShape.NonVisualConnectionShapeProperties.NonVisualDrawingProperties.Hidden)
                {
                    m_valid = false;
                    return;
                }
            }
            Picture cPic = element as Picture;
            if(cPic != null)
            {
                if (cPic.NonVisualPictureProperties != null &&
                    cPic.NonVisualPictureProperties.NonVisualDrawingProperties != null &&
                    cPic.NonVisualPictureProperties.NonVisualDrawingProperties.Hidden != null &&
                    cPic.NonVisualPictureProperties.NonVisualDrawingProperties.Hidden.HasValue &&
                    cPic.NonVisualPictureProperties.NonVisualDrawingProperties.Hidden)
                {
                    m_valid = false;
                    return;
                }
            }
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            IHostDocumentContentHandler contentHandler = null;
            // A null result means there is no SlideConverter above this one, and the check below
            // handles that case.
            SlideConverter sConverter = GetParent<SlideConverter>();
            if (sConverter != null)
            {
                contentHandler = sConverter.ContentHandler;
            }

            /*
             * If slide converter is not present, which will happen in case of smartart,
             * fetch document content handler and its annotation instance from presentation converter
             */
            if (contentHandler is null)
            {
                GetParent<PresentationConverter>();
                // This line needs a PresentationConverter ancestor; without one it throws.
                contentHandler = GetParent<PresentationConverter>().IHostDocumentContentHandler;

                /*
                 * Also set hyperlink handler, which will be used to convert hyperlink in smartart.
                 * Point to be noted that hyperlink coordinates relationship to actual smartart shapes.
                 * slide converter will keep on updating hyperlink's handler for every slide, so that corresponding
                 * hyperlink coordinates are added to that slide.
                 */
                if(sConverter != null)
                {
                    if(sConverter.ContentHandler != null)
                    {
                        contentHandler.HyperlinkHandler = sConverter.ContentHandler.HyperlinkHandler;
                    }
                }
            }

            // Create receives the raw element and the chosen handler, and m_zIndex sets the
            // drawing's stacking position in the output.
            m_drawingConverter = DrawingConverter.Create(m_element, contentHandler);
            m_drawingData = m_drawingConverter.Convert(m_zIndex);
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Draws the data made by Convert. On a valid instance that was never converted,
            // m_drawingConverter is still null here.
            m_drawingConverter.Draw(xmlWriter, m_drawingData);
        }
    }
}
