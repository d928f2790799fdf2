using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// Right-to-left part of the Bidi layout algorithm
   /// </summary>
   internal static class RightToLeftAlgorithm
   {
      /// <summary>
      /// Implements line layout for right-to-left languages
      /// </summary>
      /// <param name="lineObjects">The layout parts for the line</param>
      /// <param name="paragraph">The paragraph element generating the line</param>
      /// <param name="pageWidth">Width of the page</param>
      public static void ProcessLine(List<InlineLayoutPart> lineObjects, XmlObject paragraph, float pageWidth)
      {
         // is not Right to Left
         if (!((Paragraph)paragraph).IsBIDI())
         {
            return;
         }
         // line is empty
         if (lineObjects.Count == 0)
         {
            return;
         }

         double leftSpacing = paragraph.GetLeftSpacing();
         // Both spacings enter the calculation.
         double rightSpacing = paragraph.GetRightSpacing();

         // The total width of the line
         double xDiff = pageWidth - leftSpacing - rightSpacing;

         foreach (var layPart in lineObjects)
         {
            // Parts are placed from the right edge leftwards, each one's left edge being the
            // remaining X.
            xDiff -= layPart.Size.Width;
            if (layPart.GeneratingObject.Parent is Bullet)
            {
               // Bullet parts reserve at least the bullet width.
               xDiff -= System.Math.Max(0, ((Bullet)layPart.GeneratingObject.Parent).Width - layPart.Size.Width);
            }
            else if (layPart.Position.X < 0)
            {
               xDiff -= layPart.Position.X;
            }

            layPart.Position.X = (float)xDiff;

            if (layPart.GeneratingObject.Parent is Bullet)
            {
               layPart.Position.X += (float)System.Math.Max(0, ((Bullet)layPart.GeneratingObject.Parent).Width - layPart.Size.Width);
            }
         }

         // draw from the left to the right side
         lineObjects.Reverse();
      }
   }
}
