using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Text;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// This class is a wrapper for the line breaking algorithm class.
   /// It allows lines to be collected one-by-one.
   /// </summary>
   public class LineBreakingAlgorithmUtils
   {
      LineBreakingAlgorithm algorithm;

      public LineBreakingAlgorithmUtils(string text, float availableWidth, bool firstOnLine, 
                   bool preventBreakBefore, bool collapseAdjacentSpaces, bool wrap, Font font, SizeF spaceSize)
      {
         // The trailing argument is always 0 for this wrapper.
         algorithm = new LineBreakingAlgorithm(text, availableWidth, firstOnLine, 
             preventBreakBefore, collapseAdjacentSpaces, wrap, font, spaceSize, 0f);
      }

      /// <summary>
      /// This function gets the text for the next text line.
      /// </summary>
      /// <returns>The text.</returns>
      public string GetNextLine()
      {
         if (!algorithm.HasMore())
         {
            // An empty string marks the end of the text, so callers cannot tell it apart from an
            // empty line without HasMore.
            return string.Empty;
         }

         TextLayoutPart text = algorithm.Next();

         return text.Text;
      }

      /// <summary>
      /// This function checks if more text follows the current line.
      /// </summary>
      /// <returns>True if more text follows, otherwise false.</returns>
      public bool HasMore()
      {
         return algorithm.HasMore();
      }
   }
}
