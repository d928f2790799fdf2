/*
 * Converts the four edge offsets of a DrawingML EffectExtent into floats through
 * DrawingUtil.EMUToPixel.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    class DrawingMLEffectExtent
    {
        public readonly float Left;
        public readonly float Top;
        public readonly float Right;
        public readonly float Bottom;

        public DrawingMLEffectExtent(EffectExtent effectExtent)
        {
            // A missing element leaves all four edges at 0.
            if (effectExtent == null)
            {
                return;
            }

            // Each edge falls back to 0 on its own, so an element with only a left edge yields a
            // converted left value and three zeros.
            Left = effectExtent.LeftEdge != null && effectExtent.LeftEdge.HasValue ? DrawingUtil.EMUToPixel(effectExtent.LeftEdge.Value) : 0;
            Top = effectExtent.TopEdge != null && effectExtent.TopEdge.HasValue ? DrawingUtil.EMUToPixel(effectExtent.TopEdge.Value) : 0;
            Right = effectExtent.RightEdge != null && effectExtent.RightEdge.HasValue ? DrawingUtil.EMUToPixel(effectExtent.RightEdge.Value) : 0;
            Bottom = effectExtent.BottomEdge != null && effectExtent.BottomEdge.HasValue ? DrawingUtil.EMUToPixel(effectExtent.BottomEdge.Value) : 0;
        }
    }
}
