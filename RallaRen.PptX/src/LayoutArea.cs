/*
 * Holds a rectangle as a position, a width and a height plus a margin, all floats, in a plain
 * value type whose constructor sets all five fields.
 */
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace RallaRen
{
    internal struct LayoutArea
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public float Margin;

        public LayoutArea(float x, float y, float width, float height, float margin)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
            this.Margin = margin;
        }
    }
}
