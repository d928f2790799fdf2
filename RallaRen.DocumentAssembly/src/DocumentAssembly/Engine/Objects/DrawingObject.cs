/*
 * Writes a drawing using geometry from the export context, then its children, and reserves inline
 * width; its layout height counts only for inline drawings.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class DrawingObject : BaseObject
    {
        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            DrawingData image = ctx.GetDrawingData(this);

            ctx.Write(this, elem, image);

            foreach (BaseObject child in Children)
            {
                // Children go into the parent element passed in, not into the drawing's element.
                child.Write(ctx, elem);
            }

            if (ctx.IsInlineDrawing(this))
            {
                ctx.ConsumeInlineLayoutSpace(image.Width);
            }
        }

        public override double GetLayoutHeight(DocumentExportContext ctx)
        {
            double result = 0.0;
            if (!ctx.IsInlineDrawing(this))
            {
                return result;
            }

            if (!m_attributes.ContainsKey("height"))
            {
                return result;
            }

            // A "height" that fails to parse leaves result at 0.
            double.TryParse(m_attributes["height"], out result);
            return result;
        }
    }
}
