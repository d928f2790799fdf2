/*
 * Abstract base for preset VML shapes such as rectangles. Subclasses fill Style and m_matrix in
 * ExtractShapeInformation and write themselves in Draw, using the helpers here for z-index, text
 * box size, rotation and flips.
 */
using System;
using System.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using System.Xml;
using System.Drawing.Drawing2D;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.VML
{
    abstract class VMLPredefShape : VMLBaseDrawing
    {
        protected VMLMatrix m_matrix;

        public VMLPredefShape()
        {
            m_matrix = new VMLMatrix();
        }

        public override abstract void ExtractShapeInformation(OpenXmlElement drawingElement);

        public override abstract void Draw(XmlWriter pen);

        protected void WriteTransform(XmlWriter pen)
        {
            System.Drawing.Drawing2D.Matrix matrix = new System.Drawing.Drawing2D.Matrix();

            // The rotation is about the centre of the ScaleX by ScaleY box: translate there,
            // rotate, then translate back. Example: a 100 by 40 shape turns about (50,20).
            if (m_matrix.Rotation != 0)
            {
                matrix.Translate(m_matrix.ScaleX / 2, m_matrix.ScaleY / 2);
                matrix.Rotate(m_matrix.Rotation);
                matrix.Translate(-m_matrix.ScaleX / 2, -m_matrix.ScaleY / 2);
            }
        }
        
        protected void WriteZIndex(XmlWriter pen)
        {
            // Any exception, such as one from a null Style, is swallowed and the attribute is
            // skipped.
            try
            {
                pen.WriteAttributeString("z-index", Style.ZIndex.ToString());
            }
            catch (Exception)
            {
            }
        }

        public override RectangleF GetTextBoxRect(DocumentFormat.OpenXml.OpenXmlElement drawingElement)
        {
            if (Style != null)
                return new RectangleF(0, 0, Style.Width, Style.Height);
            else
                return default(RectangleF);
        }

        public virtual void FlipShape()
        {
            // Applying both flips turns angle a into a - 180. Example: 30 becomes 330, then -150.
            if (Style == null) return;
            if (Style.FlipX)
            {
                Style.Angle = 360 - Style.Angle;
            }
            if (Style.FlipY)
            {
                Style.Angle = 180 - Style.Angle;
            }
        }
        public abstract override void WriteShapeName(XmlWriter pen);
    }
}
