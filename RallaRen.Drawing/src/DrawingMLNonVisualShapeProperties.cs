/*
 * Finds the click hyperlink attached to a shape's non-visual properties. Create checks the element
 * against the non-visual property types of the DrawingML, Presentation, spreadsheet drawing and
 * chart drawing namespaces. For a match, it scans the direct children named cNvPr and keeps a
 * HyperlinkOnClick found under them. Any other element, or null, yields an instance with no
 * hyperlink and HasHyperlink false.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    class DrawingMLNonVisualShapeProperties
    {
        public HyperlinkOnClick HyperlinkOnClick => _hyperlinkOnClick;
        /// <summary>
        /// The constructors only ever set this to true, at the moment a hyperlink is found.
        /// </summary>
        public bool HasHyperlink;

        private HyperlinkOnClick _hyperlinkOnClick;

        private DrawingMLNonVisualShapeProperties()
        { }

        private DrawingMLNonVisualShapeProperties(OpenXmlElement properties)
        {
            // The match is on local name only, so cNvPr is found under any namespace prefix. If
            // several cNvPr children carry a hyperlink, the last one scanned wins.
            foreach (OpenXmlElement childElement in properties.ChildElements)
            {
                if (childElement.LocalName == "cNvPr")
                {
                    GetHyperlinkOnClickObject(childElement);
                }
            }
        }

        private void GetHyperlinkOnClickObject(OpenXmlElement child)
        {
            // Only direct children of cNvPr are examined, so a HyperlinkOnClick nested deeper is
            // not found.
            OpenXmlElement hyperlinkObject = child.ChildElements.FirstOrDefault(childElement => childElement is DocumentFormat.OpenXml.Drawing.HyperlinkOnClick);

            if (hyperlinkObject != null)
            {
                _hyperlinkOnClick = hyperlinkObject as HyperlinkOnClick;
                HasHyperlink = true;
            }
        }

        public static DrawingMLNonVisualShapeProperties Create(OpenXmlElement properties)
        {
            DrawingMLNonVisualShapeProperties result;

            if (IsNonVisualShapeProperties(properties) && properties is OpenXmlCompositeElement)
            {
                result = new DrawingMLNonVisualShapeProperties(properties);
            }
            else
            {
                result = new DrawingMLNonVisualShapeProperties();
            }
            return result;
        }

        private static bool IsNonVisualShapeProperties(OpenXmlElement element)
        {
            // Ten types are accepted: non-visual shape, connection shape or picture properties.
            // Any other drawing element falls through to the empty instance in Create.
            bool isNonVisualShapeProperties = element is DocumentFormat.OpenXml.Drawing.NonVisualShapeProperties
                || element is DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties
                || element is DocumentFormat.OpenXml.Presentation.NonVisualConnectionShapeProperties
                || element is DocumentFormat.OpenXml.Presentation.NonVisualPictureProperties
                || element is DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualShapeProperties // DrawingML
                || element is DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties // DrawingML
                || element is DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualConnectionShapeProperties // DrawingML
                || element is DocumentFormat.OpenXml.Drawing.ChartDrawing.NonVisualShapeProperties // DrawingML
                || element is DocumentFormat.OpenXml.Drawing.ChartDrawing.NonVisualConnectionShapeProperties // DrawingML
                || element is DocumentFormat.OpenXml.Drawing.ChartDrawing.NonVisualPictureProperties // DrawingML
                ;
            return isNonVisualShapeProperties;
        }
    }
}
