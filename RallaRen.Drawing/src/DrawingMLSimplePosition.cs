/*
 * Converts a DrawingML SimplePosition point into X and Y floats through DrawingUtil.EMUToPixel.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    class DrawingMLSimplePosition
    {
        public readonly float X;
        public readonly float Y;

        public DrawingMLSimplePosition(SimplePosition simplePos)
        {
            // If the element or either coordinate is absent, both X and Y stay 0.
            if (simplePos == null || simplePos.X == null || simplePos.Y == null || !simplePos.X.HasValue || !simplePos.Y.HasValue)
            {
                return;
            }
            X = DrawingUtil.EMUToPixel(simplePos.X.Value);
            Y = DrawingUtil.EMUToPixel(simplePos.Y.Value);
        }
    }
}
