/*
 * Measures how far the start of the following text run extends a word, in that run's font. The
 * measured text is the part before the run's first space. A run with no space is measured whole
 * and the run's own WordTailWidth is added. The width is computed once at construction and exposed
 * as TotalExtraWidth.
 */
using System;
using RallaRen.PreviewGeneration.Common;

namespace RallaRen.LayoutEngine
{
    class WordTail
    {
        private float m_TotalExtraWidth;

        public WordTail(Text next, IFontResolver fontResolver)
        {
            string nextText = next.GetTextContent();
            // Example: "ing more" has its space at 3, so the tail is "ing". A run of just "ing"
            // has no space, so all of it is measured and next.WordTailWidth is added. A leading
            // space gives an empty tail.
            int indexOfSpace = nextText.IndexOf(' ');

            string tailText = ComputeWordTailText(nextText, indexOfSpace);

            m_TotalExtraWidth = ComputeTotalExtraWidth(next, indexOfSpace, tailText, fontResolver);
        }

        private static float ComputeTotalExtraWidth(Text next, int indexOfSpace, string tailText, IFontResolver fontResolver)
        {
            LayoutFont tailFont = LayoutFont.CreateFrom(LayoutFontData.CreateFrom(next), fontResolver);
            float totalExtraWidth = LayoutInfo.MeasureText(tailText, tailFont, null).Width;

            if (indexOfSpace == -1)
                totalExtraWidth += next.WordTailWidth;

            return totalExtraWidth;
        }

        private static string ComputeWordTailText(string fullText, int indexOfSpace)
        {
            string tailText;

            if (indexOfSpace == -1)
            {
                tailText = fullText;
            }
            else
            {
                tailText = fullText.Substring(0, indexOfSpace);
            }

            return tailText;
        }

        public float TotalExtraWidth => m_TotalExtraWidth;
    }
}
