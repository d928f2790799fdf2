using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// Implements algorithm for horizontal arrangement of layout parts wrt paragraph alignment.
   /// </summary>
   internal static class HorizontalAlignmentAlgorithm
   {

      /// <summary>
      ///  Implements line layout for left, center or right horizontal alignment
      /// </summary>
      /// <param name="lineObjects">
      /// An array of layout parts that are laid out in the current line.
      /// </param>
      /// <param name="paragraph">
      /// The XML paragraph object that generates the text line.
      /// </param> 
      /// <param name="pageWidth">
      /// The width of the page in which the line reside.
      /// </param>
      /// <param name="anchorCenterOverride">
      /// Whether or not the paragraph is in the context of an anchored table and center alignment is needed.
      /// </param>
      public static void ProcessLine(List<InlineLayoutPart> lineObjects, XmlObject paragraph, float pageWidth, bool anchorCenterOverride)
      {
         bool isRTL = ((Paragraph)paragraph).IsBIDI();
         TextAlign align = GetTextAlign(paragraph, isRTL, anchorCenterOverride);
         // Right-to-left paragraphs still go through this path; isRTL only changes the default
         // alignment to right.
         ProcessLine_LTR(lineObjects, paragraph, pageWidth, align);
      }

      private static TextAlign GetTextAlign(XmlObject paragraph, bool isRTL, bool anchorCenterOverride)
      {
         if (anchorCenterOverride)
         {
            return TextAlign.Center;
         }
         // An explicit text-align wins over direction; unknown values are logged and fall back to
         // the direction default.
         string align = paragraph.GetProperty("text-align", false);
         switch (align)
         {
            case "left":
               return TextAlign.Left;
            case "center":
               return TextAlign.Center;
            case "right":
               return TextAlign.Right;
            default:
               if (!string.IsNullOrEmpty(align))
               {
                  Logger.Warn("Text alignment option '" + align + "' is not supported.");
               }
               break;
         }

         // Left is default when text is LtR, right is default for RtL
         if (!isRTL)
         {
            return TextAlign.Left;
         }
         return TextAlign.Right;
      }

      /// <summary>
      /// Implements positional calculation of the line content for left-to-right languages.
      /// </summary>
      /// <param name="lineObjects">The layout objects in the line.</param>
      /// <param name="paragraph">The paragraph generating the layout</param>
      /// <param name="pageWidth">Width of the page, for limits checking</param>
      /// <param name="align">Text alignment on the line.</param>
      private static void ProcessLine_LTR(List<InlineLayoutPart> lineObjects, XmlObject paragraph,
         float pageWidth, TextAlign align)
      {
         if (align == TextAlign.Left)
         {
            return;
         }

         double leftSpacing = paragraph.GetLeftSpacing();
         double rightSpacing = paragraph.GetRightSpacing();
         // The line must not be empty, since Last throws on an empty list.
         InlineLayoutPart last = lineObjects.Last();
         float lineWidth = last.Position.X + last.Size.Width;

         // Free space left on the line, e.g. page 600, spacing 50 and 50, line 300 gives 200, so
         // center shifts by 100 and right by 200.
         float adj = pageWidth - (float)leftSpacing - (float)rightSpacing - lineWidth;

         for (int i = 0; i != lineObjects.Count; i++)
         {
            switch(align)
            {
               case TextAlign.Center:
                  lineObjects[i].Position.X +=  adj * 0.5f;
                  break;
               case TextAlign.Right:
                  lineObjects[i].Position.X +=  adj;
                  break;
            }
         }
      }
   }
}
