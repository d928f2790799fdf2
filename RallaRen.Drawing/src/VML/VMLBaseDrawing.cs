/*
 * Base for the VML drawing classes. Each subclass extracts its shape from an OpenXML element,
 * reports a text box rectangle, writes its name and draws itself as XML. Both constructors give
 * every instance its own new stroke and brush, so subclasses never share them.
 */
using System.Collections.Generic;

using DocumentFormat.OpenXml;
using TAB_VML=DocumentFormat.OpenXml.Vml;
using System.Xml;
using System.Drawing;

namespace RallaRen.VML
{
    /// <summary>
    /// Bounding box, reference id, style and link are public fields that callers assign directly.
    /// </summary>
    internal abstract class VMLBaseDrawing
    {
        public RectangleF BoundingBox;
        public string RefId;
        public VMLShapeStyle Style;
        public string Href;
        public VMLStroke Stroke { get; set; }
        public VMLBrush Brush { get; set; }
        public LineCapStyleInfo LineCapStyle { get; set; }
        public GradientBrush GradBrush { get; set; }
        public abstract void ExtractShapeInformation(OpenXmlElement drawingElement);

        public abstract void Draw(XmlWriter pen);

        public abstract RectangleF GetTextBoxRect(OpenXmlElement drawingElement);

        public abstract void WriteShapeName(XmlWriter pen);

        public VMLBaseDrawing()
        {
            Stroke = new VMLStroke();
            Brush = new VMLBrush();
            GradBrush = null;
        }
        public VMLBaseDrawing(OpenXmlElement drawingElement)
        {
            Stroke = new VMLStroke();
            Brush = new VMLBrush();
        }
        /// <summary>
        /// Visits the stroke descendants in document order and returns at the first one whose join
        /// style is round, bevel or miter.
        /// </summary>
        protected void SetStrokeLineStyle(OpenXmlElement drawingElement)
        {
            IEnumerable<TAB_VML.Stroke> tmpStrokeSet =
                   drawingElement.Descendants<TAB_VML.Stroke>();

            foreach (TAB_VML.Stroke strokeElement in tmpStrokeSet)
            {
                if (strokeElement.JoinStyle != null)
                {

                    if (strokeElement.JoinStyle == TAB_VML.StrokeJoinStyleValues.Round)
                    {
                        return;
                    }
                    if (strokeElement.JoinStyle == TAB_VML.StrokeJoinStyleValues.Bevel)
                    {
                        return;
                    }
                    if (strokeElement.JoinStyle == TAB_VML.StrokeJoinStyleValues.Miter)
                    {
                        return;
                    }
                }
            }
        }
    }
}
