/*
 * Captures the layout values of an inline DrawingML drawing. The four text distances stay as raw
 * EMU integers, while extent and effect extent become DrawingMLExtent and DrawingMLEffectExtent
 * objects. Create uses the filled constructor only for an Inline element.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    class DrawingMLInlineProperties
    {
        public readonly uint DistL;
        public readonly uint DistT;
        public readonly uint DistR;
        public readonly uint DistB;

        public readonly DrawingMLExtent Extent;
        public readonly DrawingMLEffectExtent EffectExtent;

        protected DrawingMLInlineProperties(Inline inline)
        {

            // An absent distance attribute leaves its field at 0.
            if (inline.DistanceFromLeft != null && inline.DistanceFromLeft.HasValue)
            {
                DistL = inline.DistanceFromLeft.Value;
            }

            if (inline.DistanceFromTop != null && inline.DistanceFromTop.HasValue)
            {
                DistT = inline.DistanceFromTop.Value;
            }

            if (inline.DistanceFromRight != null && inline.DistanceFromRight.HasValue)
            {
                DistR = inline.DistanceFromRight.Value;
            }

            if (inline.DistanceFromBottom != null && inline.DistanceFromBottom.HasValue)
            {
                DistB = inline.DistanceFromBottom.Value;
            }

            if (inline.Extent != null)
            {
                Extent = new DrawingMLExtent(inline.Extent);
            }
            else
            {
                // When the typed Extent property is null, the first Extent child is looked up by
                // type. If that also finds nothing, DrawingMLExtent receives null and reports 0 by
                // 0.
                Extent = new DrawingMLExtent(inline.GetFirstChild<Extent>());
            }

            EffectExtent = new DrawingMLEffectExtent(inline.EffectExtent);
        }

        /// <summary>
        /// Leaves every distance at 0 and both Extent and EffectExtent null, so callers must
        /// null-check them on this path.
        /// </summary>
        protected DrawingMLInlineProperties()
        { }

        public static DrawingMLInlineProperties Create(OpenXmlElement element)
        {
            if (element is DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline) // DrawingML
            {
                return new DrawingMLInlineProperties(element as DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline);
            }
            else
            {
                return new DrawingMLInlineProperties();
            }
        }
    }
}
