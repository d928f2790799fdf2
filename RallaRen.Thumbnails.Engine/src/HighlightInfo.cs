/*
 * Describes one colored highlight as a start index and a length, with the color, all set through
 * the constructor as public fields.
 */
using System.Windows.Media;

namespace RallaRen.Thumbnails.Engine
{
    public class HighlightInfo
    {
        public int StartIndex;
        public int Length;
        public Color Color;

        public HighlightInfo(int startIndex, int length, Color highlightColor)
        {
            StartIndex = startIndex;
            Length = length;
            Color = highlightColor;
        }
    }
}
