/*
 * Resolves shape colour values to RGB strings against the slide record given at construction.
 */
using RallaRen.LayoutEngine;

namespace RallaRen
{
    class PptShapeColor : IShapeColor
    {
        private SlideRecord m_slide;

        public PptShapeColor(SlideRecord slide)
        {
            m_slide = slide;
        }

        public string GetShapeColor(uint colorValue)
        {
            return Util.GetRgb(colorValue, m_slide);
        }
    }
}
