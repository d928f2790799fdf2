/*
 * Collects the drawing properties of a shape-properties element from any of several Open XML
 * namespaces into one read-only object. Create checks the element type and either parses its
 * children or returns an empty instance, so callers get false flags and null references instead of
 * a null object. The parsing constructor walks the direct children once and stores geometry, fill,
 * outline, transform and picture-fill data. Flip flags are copied from the parsed transform after
 * the loop, and ShapeType reports which geometry kind was found.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    internal class DrawingMLShapeProperties
    {
        private CustomGeometry m_customGeometry;
        private PresetGeometry m_presetGeometry;
        private Outline m_shapeOutline;

        public readonly BlipFillProperties BlipFillProperties;
        public readonly Transform2DProperties Transform2DProperties;
        public readonly bool HasCustomGeometry;
        public readonly bool HasPresetGeometry;
        public readonly bool HasNoFill;
        public readonly bool HasSolidFill;
        public readonly bool FlipX;
        public readonly bool FlipY;
        public readonly SolidFill SolidFill;
        
        private DrawingMLShapeProperties()
        {

        }
        private DrawingMLShapeProperties(OpenXmlCompositeElement shapeProperties)
        {
            // Children are matched by local name only, so the namespace prefix does not matter; a
            // repeated name overwrites the earlier value, and children not listed here are
            // ignored.
            foreach (var element in shapeProperties.ChildElements)
            {
                switch (element.LocalName)
                {
                    case "blipFill":
                        BlipFillProperties = new BlipFillProperties(element as OpenXmlCompositeElement);
                        break;
                    case "xfrm":
                        Transform2DProperties = new Transform2DProperties(element as OpenXmlCompositeElement);
                        break;
                    case "custGeom":
                        // The flag follows the element name, while the stored geometry comes from
                        // an as-cast and is null if the child is not a CustomGeometry instance.
                        m_customGeometry = element as CustomGeometry;
                        HasCustomGeometry = true;
                        break;
                    case "prstGeom":
                        m_presetGeometry = element as PresetGeometry;
                        HasPresetGeometry = true;
                        break;
                    // Only an element named exactly "noFill" sets this flag.
                    case "noFill":
                        HasNoFill = true;
                        break;
                    case "solidFill":
                        HasSolidFill = true;
                        SolidFill = element as SolidFill;
                        break;
                    case "ln":
                        m_shapeOutline = element as Outline;
                        break;
                    case "gradFill":
                        GradientFill = (GradientFill)element;
                        break;
                }
            }
            // Flip flags stay false when there is no xfrm child, because they are read only from
            // the parsed transform.
            if(Transform2DProperties != null)
            {
                FlipX = Transform2DProperties.HasFlipH;
                FlipY = Transform2DProperties.HasFlipV;
            }
        }

        /// <summary>
        /// An element that is not one of the recognized shape-properties types, or is not
        /// composite, yields an instance with no parsed data, so the result is never null.
        /// </summary>
        public static DrawingMLShapeProperties Create(OpenXmlElement element)
        {
            if (IsShapeProperties(element) && element is OpenXmlCompositeElement)
            {
                return new DrawingMLShapeProperties((OpenXmlCompositeElement)element);
            }
            return new DrawingMLShapeProperties();
        }

        /// <summary>
        /// Only the CLR type is checked, so an element with a matching local name from another
        /// namespace is not accepted.
        /// </summary>
        private static bool IsShapeProperties(OpenXmlElement element)
        {
            return element is DocumentFormat.OpenXml.Drawing.ShapeProperties //  a:shaperProperties         ( DrawingML namespace  http://schemas.openxmlformats.org/drawingml/2006/main) 
                || element is DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties //  pic:shaperProperties              ( Drawing Pictures Namespace    http://schemas.openxmlformats.org/drawingml/2006/picture )
                || element is DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties //  xdr:shaperProperties              ( Drawing Spread Sheet namespace     http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing )
                || element is DocumentFormat.OpenXml.Presentation.ShapeProperties //  p:shaperProperties                ( Presenatation ML Namespace     http://schemas.openxmlformats.org/presentationml/2006/main )
                || element is DocumentFormat.OpenXml.Drawing.Charts.ShapeProperties //  c:shaperProperties                ( Charts DrawingML namespace  http://schemas.openxmlformats.org/drawingml/2006/chart)
                || element is DocumentFormat.OpenXml.Office.Drawing.ShapeProperties //  o:shaperProperties                ( Microsoft Office Drawing namespace)
                || element is DocumentFormat.OpenXml.Drawing.ChartDrawing.ShapeProperties; // cdr:shapeProperties                (  ChartDrawing namespace    http://schemas.openxmlformats.org/drawingml/2006/chartDrawing)
                                                                                             //  cs:shaperProperties  ----Not Supported Right Now   (  Chart Style namespace      http://schemas.microsoft.com/office/drawing/2012/chartStyle)
        }

        /// <summary>
        /// Custom geometry takes precedence, so when both custGeom and prstGeom children were
        /// present the result is Custom, and with neither it is Unknown.
        /// </summary>
        public DrawingMLShapeType ShapeType
        {
            get
            {
                if (HasCustomGeometry)
                {
                    return DrawingMLShapeType.Custom;
                }
                if (HasPresetGeometry)
                {
                    return DrawingMLShapeType.Preset;
                }
                return DrawingMLShapeType.Unknown;
            }
        }

        public DocumentFormat.OpenXml.Drawing.CustomGeometry CustomGeometry
        {
            get
            {
                return m_customGeometry;
            }
        }

        public DocumentFormat.OpenXml.Drawing.PresetGeometry PresetGeometry
        {
            get
            {
                return m_presetGeometry;
            }
        }

        public DocumentFormat.OpenXml.Drawing.Outline ShapeOutline
        {
            get
            {
                return m_shapeOutline;
            }
        }

        /// <summary>
        /// Null unless a gradFill child was found, and the setter is private so only the parsing
        /// constructor assigns it.
        /// </summary>
        public GradientFill GradientFill {get;private set;}
    }
}
