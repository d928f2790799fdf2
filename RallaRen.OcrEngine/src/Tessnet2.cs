/*
 * Plain data holders for the words and character boxes parsed from the OCR wrapper's output, with
 * pixel edges where y grows downward.
 */
namespace RallaRen.OcrEngine
{
    public class Tessnet2Character
    {
        public char Value = '?';
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public class Tessnet2Word
    {
        public string Text = string.Empty;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public double Confidence;
        /// <summary>
        /// Starts as an empty list rather than null, so code reading a word always finds a list.
        /// </summary>
        public System.Collections.Generic.List<Tessnet2Character> CharList = new System.Collections.Generic.List<Tessnet2Character>();
    }
}
