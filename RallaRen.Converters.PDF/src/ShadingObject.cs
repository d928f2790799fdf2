/*
 * Builds one flat colour for a shading. The constructor resolves ShadingType and the colour space,
 * then evaluates the Function at the middle of its Domain (a two-dimensional midpoint for type 1,
 * a one-dimensional one otherwise) or falls back to Background. PDFColor turns the resulting
 * components into a Color. The constructor also derives an area in shading space from BBox or, for
 * types 1-3, from Domain or Coords. Paint later writes that area as a filled rectangle through
 * PDFPath under the current graphics state. ShadingFactory accepts a dictionary or a stream and
 * builds the object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// A shading dictionary (ISO 32000-1, 8.7.4.5) reduced to one flat colour: the colour its
    /// function gives halfway through the domain, or the Background colour for the mesh types that
    /// have no function. The "sh" operator fills the shading's area with that colour.
    /// </summary>
    internal class ShadingObject : PDFObject
    {
        private readonly PDFDocument m_doc;
        private readonly float m_pageHeight;
        private readonly Color m_color;
        private readonly RectangleF m_area;

        public ShadingObject(DictionaryObject shading, PDFDocument doc, float pageHeight, PDFResources resources)
            : base(ObjectType.Shading)
        {
            m_doc = doc;
            m_pageHeight = pageHeight;
            // A real ShadingType is truncated by the cast.
            int shadingType = (int)doc.ResolvePdfObject<NumericObject>(shading.GetValue("ShadingType")).Val;
            PDFColorSpace colorSpace = new PDFColorSpace(shading.GetValue("ColorSpace") ?? shading.GetValue("CS"), doc, resources);

            double[] components = null;
            PDFObject functionObj = doc.GetPdfObject(shading.GetValue("Function"));
            double[] domain = Numbers(shading.GetValue("Domain"));
            double[] coords = Numbers(shading.GetValue("Coords"));
            if (functionObj != null)
            {
                // Type 1 functions take two inputs (x, y), so both ranges of the four-number
                // Domain are halved. Example: Domain [0 2 0 4] gives the point (1, 2).
                if (shadingType == 1)
                {
                    domain = domain ?? new double[] { 0, 1, 0, 1 };
                    double[] middle = { (domain[0] + domain[1]) / 2, (domain[2] + domain[3]) / 2 };
                    components = Evaluate(functionObj, middle);
                }
                else
                {
                    // Every other type that has a Function takes one input. The default Domain [0
                    // 1] gives an input of 0.5.
                    domain = domain ?? new double[] { 0, 1 };
                    components = Evaluate(functionObj, new[] { (domain[0] + domain[1]) / 2 });
                }
            }
            else
            {
                // With no Function, Background gives the colour if present; otherwise components
                // stays null.
                components = Numbers(shading.GetValue("Background"));
            }
            // Components are joined as invariant-culture text for PDFColor. No components gives
            // Color.Empty, which Paint treats as nothing to draw.
            m_color = components == null
                ? Color.Empty
                : new PDFColor(string.Join(" ", components.Select(c => c.ToString(CultureInfo.InvariantCulture))), colorSpace, resources, doc).Color;

            double[] bbox = Numbers(shading.GetValue("BBox"));
            // BBox takes precedence over every other source. Min and Max normalise the corners, so
            // reversed coordinates still give a positive size.
            if (bbox != null && bbox.Length == 4)
            {
                m_area = RectangleF.FromLTRB((float)Math.Min(bbox[0], bbox[2]), (float)Math.Min(bbox[1], bbox[3]), (float)Math.Max(bbox[0], bbox[2]), (float)Math.Max(bbox[1], bbox[3]));
            }
            else if (shadingType == 1 && domain != null && domain.Length == 4)
            {
                // Without a BBox, type 1 covers its Domain rectangle [xmin xmax ymin ymax].
                m_area = RectangleF.FromLTRB((float)domain[0], (float)domain[2], (float)domain[1], (float)domain[3]);
            }
            else if (shadingType == 2 && coords != null && coords.Length == 4)
            {
                // Axial shadings use the box spanned by the start and end points. A horizontal
                // axis gives zero height, so IsEmpty holds and Paint draws nothing.
                m_area = RectangleF.FromLTRB((float)Math.Min(coords[0], coords[2]), (float)Math.Min(coords[1], coords[3]), (float)Math.Max(coords[0], coords[2]), (float)Math.Max(coords[1], coords[3]));
            }
            else if (shadingType == 3 && coords != null && coords.Length == 6)
            {
                // Radial shadings grow both circle centres by the larger radius. Example: Coords
                // [0 0 10 100 0 20] give r 20 and a box from (-20, -20) to (120, 20).
                double r = Math.Max(coords[2], coords[5]);
                m_area = RectangleF.FromLTRB((float)(Math.Min(coords[0], coords[3]) - r), (float)(Math.Min(coords[1], coords[4]) - r), (float)(Math.Max(coords[0], coords[3]) + r), (float)(Math.Max(coords[1], coords[4]) + r));
            }
        }

        public Color GetFillColor()
        {
            return m_color;
        }

        /// <summary>
        /// Writes the shading's area, placed by the current transformation matrix, as a filled
        /// rectangle. A shading with no colour or no known area writes nothing.
        /// </summary>
        public void Paint(Stack<GraphicState> states, XmlWriter pen)
        {
            if (m_color == Color.Empty || m_area.IsEmpty)
            {
                return;
            }
            PDFPath path = new PDFPath(true, false, true);
            // This opens the drawing and path elements that the last two WriteEndElement calls
            // close after the fill.
            path.WriteStartDrawing(m_pageHeight, pen, states);
            path.DrawRectangle(m_area.X.ToString(), m_area.Y.ToString(), m_area.Width.ToString(), m_area.Height.ToString(), pen);
            pen.WriteStartElement("fill");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", m_color.A.ToString());
            pen.WriteAttributeString("r", m_color.R.ToString());
            pen.WriteAttributeString("g", m_color.G.ToString());
            pen.WriteAttributeString("b", m_color.B.ToString());
            pen.WriteEndElement();
            pen.WriteEndElement();
            pen.WriteEndElement();   // path
            pen.WriteEndElement();   // drawing
        }

        /// <summary>
        /// A Function entry is one function with n outputs or an array of n one-output functions.
        /// </summary>
        private double[] Evaluate(PDFObject functionObj, double[] input)
        {
            // A single input uses the one-argument overload; type 1's two inputs use the array
            // form.
            Func<PDFObject, double[]> evaluate = f => input.Length == 1
                ? PDFFunction.Create(f, m_doc).GetFunctionValue(input[0])
                : PDFFunction.Create(f, m_doc).GetFunctionValue(input);
            ArrayObject functions = functionObj as ArrayObject;
            // For an array of functions, each contributes only its first output, giving one colour
            // component per function.
            return functions == null ? evaluate(functionObj) : functions.Select(f => evaluate(f)[0]).ToArray();
        }

        private double[] Numbers(PDFObject obj)
        {
            ArrayObject array = m_doc.ResolvePdfObject<ArrayObject>(obj);
            // Each element is resolved in case it is an indirect reference. The result is null
            // when the entry is missing or is not an array.
            return array == null ? null : array.Select(n => m_doc.ResolvePdfObject<NumericObject>(n).Val).ToArray();
        }
    }

    internal static class ShadingFactory
    {
        /// <summary>
        /// Returns null for an object that is neither a shading dictionary nor a shading stream.
        /// </summary>
        public static ShadingObject GetShadingObject(PDFObject obj, PDFDocument doc, float pageHeight, PDFResources resources)
        {
            // Only the stream's dictionary is read; its data is not used.
            DictionaryObject shading = obj is StreamObject ? ((StreamObject)obj).StreamDictionary : obj as DictionaryObject;
            return shading == null ? null : new ShadingObject(shading, doc, pageHeight, resources);
        }
    }
}
