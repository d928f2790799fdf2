using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// Length data for tab lines: length to tab stop and alignment type information. 
   /// </summary>
   internal class TabStopInfo
   {
      public TabStopInfo(double lengthTo, TabStopType type, TabPattern pattern)
      {
         this.ActualLengthTo = lengthTo;
         this.Type = type;
         this.Pattern = pattern;
      }

      /// <summary>
      /// Center and right tabs report zero here, so the measured line keeps them empty until
      /// AdjustLastTab widens the last one.
      /// </summary>
      public double MeasuredLengthTo
      {
         get
         {
            //Tabs that are not left aligned are measured with no width; they are
            //extended later, when the last tab of the line is adjusted.
            if (Type != TabStopType.Left)
            {
               return 0;
            }

            return ActualLengthTo;
         }
      }

      public double ActualLengthTo
      {
         get;
         private set;
      }

      public TabStopType Type
      {
         get;
         private set;
      }

      public TabPattern Pattern
      {
         get;
         private set;
      }

   }

   internal static class TabAlgorithm
   {
      /// <summary>
      /// Distances under one thousandth are treated as zero to absorb floating point error in
      /// positions.
      /// </summary>
      private const double TAB_STOP_PRECISION = 0.001f;
      private const int NOT_FOUND = -1;
      /// <summary>
      /// Returns a TabStopInfo structure that holds information about the distance to the next
      /// custom tab stop. Custom tab stops are created with a w:tab element in a paragraph.
      /// </summary>
      /// <param name="tabStops">List of paragraph tab stops</param>
      /// <param name="currentX">Current horizontal location on the line</param>
      /// <param name="contentStart">Absolute content start, including left paragraph
      /// indentation</param>
      /// <param name="refX">The tab reference point, it is the X position where tabs start</param>
      /// <param name="maxLen">Maximum length until the end of the current line</param>
      /// <param name="tabStopOffset">The offset to add to tab stop positions - only used in Centered layout
      /// where the page box center is the reference point.</param>
      public static TabStopInfo GetDistanceToNextCustomTabStop(List<TabStop> tabStops, double currentX,
         double contentStart, double refX, double maxLen, double tabStopOffset)
      {
         // The tab stop is relative to the left-most point of the paragraph
         refX += tabStopOffset;

         foreach (TabStop stop in tabStops)
         {
            // Tab stop positions are relative to the reference point, so the absolute X is the
            // stop position plus refX.
            double currTab = stop.Position + refX;

            // Check if we haven't yet reached the absolute left indent of the paragraph, in rare cases
            // when the current tab stop is before the left indent (this does not occur in reality,
            // it's just an edge case for the appropriate borders renderer, because when there's a
            // nested object, the first part of the left border must be rendered at the left indent
            // instead of at the tab stop.

            if (currentX + TAB_STOP_PRECISION < contentStart && currTab - contentStart >= TAB_STOP_PRECISION)
            {
               return new TabStopInfo(contentStart - currentX, LayoutInfo.DefaultTabStopType, 
                  LayoutInfo.DefaultTabPattern);
            }

            // Stops at or behind the current position give a length below precision and are
            // skipped, so the first stop to the right is used.
            double stopLen = currTab - currentX;
            // Skip custom tab stops that are within precision from the current position
            if (stopLen >= TAB_STOP_PRECISION)
            {
               // Return this tab stop length + stop type and alignment
               return new TabStopInfo(Math.Min(maxLen, stopLen), stop.Type, stop.Pattern);
            }
         }

         // No more custom tab stops
         return null;
      }

      /// <summary>
      /// Returns a TabStopInfo structure that holds information about the distance to the default
      /// tab stop in the document. All documents contain a default tab stop position (added by Office 
      /// on the document level), and this function also covers for paragraph export without presences
      /// of tab stops - in this case the default tab stops are applied.
      /// </summary>
      /// <param name="alignment">Alignment of the tab section (left is the default).</param>
      /// <param name="pattern">Pattern of the tab section (None is the default).</param>
      /// <param name="currentX">Current horizontal location on the line</param>
      /// <param name="contentStart">Absolute content start, including left paragraph
      /// indentation</param>
      /// <param name="refX">The tab reference point, it is the X position where tabs start</param>
      /// <param name="maxLen">Maximum length until the end of the current line</param>
      /// <param name="tabStopOffset">The offset to add to tab stop positions - only used in Centered layout
      /// where the page box center is the reference point.</param>
      /// <param name="defaultTabSize">Default tab size in document</param>
      public static TabStopInfo GetDistanceToNextPositionalTabStop(TabStopType alignment, TabPattern pattern,
         double currentX, double contentStart, double refX, double maxLen, double tabStopOffset, double defaultTabSize)
      {
         double autoTabSize = defaultTabSize;

         // The tab stop is relative to the left-most point of the paragraph
         refX += tabStopOffset;

         // We calculate the distance to the first tab stop - it is not necessarily defaultTabSize,
         // because of the space we may already have before we reach the first tab stop.
         // When we reach the left indent we make the distance to the next tab stop the original size.
         double distLeftIndent = contentStart - currentX;
         // Before the left indent the tab only advances to the indent, using the default type and
         // pattern.
         if (distLeftIndent >= TAB_STOP_PRECISION)
         {
            return new TabStopInfo(distLeftIndent, LayoutInfo.DefaultTabStopType, 
               LayoutInfo.DefaultTabPattern);
         }

         double diffRefX = currentX - refX;
         // Rounds up to the next multiple of the default size beyond currentX plus maxLen, e.g.
         // size 36, diffRefX 50, maxLen 0 gives stopX 72 and a tab length of 22.
         double stopX = (int)((diffRefX + maxLen) / autoTabSize + 1) * autoTabSize;

         double lenActual = stopX - diffRefX;

         // Use default tab size if close enough (the tab pattern will not be visible)
         if (Math.Abs(lenActual) < TAB_STOP_PRECISION)
         {
            // A near-zero length is replaced by a full default tab width.
            lenActual = autoTabSize;
         }

         // No more custom tab stops, use auto tab stop
         return new TabStopInfo(lenActual, alignment, pattern);
      }

      /// <summary>
      /// Computes the additional width (beyond the one measured) for a tab that is aligned to the right.
      /// </summary>
      /// <param name="tab">The tab layout part that is aligned to the right.</param>
      /// <param name="currentX">Current horizontal location on the line.</param>
      /// <param name="maxLen">Maximum length until the end of the current line</param>
      /// <returns>Additional width for the tab to align to right.</returns>
      private static double ComputeLastTabAdjustment(TabLayoutPart tab, double currentX, double maxLen)
      {
         // Left and decimal tabs keep no adjustment and end up with zero width here.
         double widthAdjustment = 0;
         // The width of the currect line segment that we've processed so far
         double totalWidth = currentX - tab.Position.X;

         switch (tab.TabStopInfo.Type)
         {
            case TabStopType.Center:
               // tab.MaxLength was calculated as the distance to the default right tab stop. For tabs on the right, we need 
               // to extend the width by half the current line width to center the text
               widthAdjustment = Math.Min(tab.MaxLength - 0.5 * totalWidth, maxLen);
               break;
            case TabStopType.Right:
               // tab.MaxLength was equal to the distance to the default right tab stop. The in-place tab is initially measured
               // to contain only the distance from its position to a default tab stop all, however, we need to right align. So,
               // we adjust the tab's width by extending it to reach the right aligned position of the overall line.
               // However, we should be careful that tab.MaxLength will not necessarily be equal to the fill white space until
               // the end of the current line, because of two reasons:
               // 1) Existing custom tabs between this tab position and the full line end.
               // 2) The right tab stop of the slot object where the text is rendered, e.g. right table cell indent.
               widthAdjustment = Math.Min(tab.MaxLength - totalWidth, maxLen);
               break;
            default: //For left and decimal alignments we keep the initial default tab length.
               break;
         }
         //Small negative values can be reported because of precision issues, hence this condition
         return Math.Max(widthAdjustment, 0);
      }

      /// <summary>
      /// During line layout, when we are not sure if the next tab to be laid out is the last or not,
      /// we initially treat it as a tab that will be laid out as it is. However, in fact, it may not
      /// be the last tab and after laying out all tabs in a line in a left-to-right manner, we finally
      /// come to know if this tab is actually the last one in the line, or it's not. If it is, we must
      /// update the tabs position along the current line, which corresponds to calculations and "in-line" layout
      /// of all parts that follow.
      /// </summary>
      /// <param name="lineParts">All current line parts</param>
      /// <param name="currentX">Current horizontal location on the line</param>
      /// <param name="maxLen">Maximum length until the end of the current line</param>
      public static double AdjustLastTab(List<InlineLayoutPart> lineParts, double currentX, double maxLen)
      {
         // Only the last tab in the line is adjusted; earlier tabs keep their measured widths.
         int lastTabPos = GetLastTabAreaPosition(lineParts);

         if (lastTabPos == NOT_FOUND)
         {
            return 0;
         }
         // GetLastTabAreaPosition only returns indices of TabLayoutPart items, so this cast is not
         // null.
         TabLayoutPart lastTab = lineParts[lastTabPos] as TabLayoutPart;

         // if the last tab has been already adjusted, we're done
         if(lastTab.Size.Width > 0)
         {
             return 0;
         }

         // reposition current line
         double widthAdjustment = ComputeLastTabAdjustment(lastTab, currentX, maxLen);

         lastTab.Size.Width = (float)widthAdjustment;

         // move all parts (positioned relatively) from the last tab position on
         for (int i = lastTabPos + 1; i != lineParts.Count; i++)
         {
            lineParts[i].Position.X += (float)widthAdjustment;
         }
         return widthAdjustment;
      }

      /// <summary>
      /// Converts the tab pattern to a string representation that is appropriately formatted for the rest of the pipeline.
      /// </summary>
      /// <param name="tabPattern">Tab pattern.</param>
      /// <returns>String representation for pattern.</returns>
      public static string GetPatternString(TabPattern tabPattern)
      {
         // Unknown patterns and None map to a space, so the leader is blank.
         switch (tabPattern)
         {
            case TabPattern.Dot:
               return ".";
            case TabPattern.Hyphen:
               return "-";
            case TabPattern.Underscore:
               return "_";
            case TabPattern.Heavy:
               return "\u2500";
            case TabPattern.MiddleDot:
               return "\u00b7";
            case TabPattern.None:
            default:
               return " ";
         }
      }

      /// <summary>
      /// Parses a tabPattern from a string.
      /// </summary>
      /// <param name="tabPatternString">String to parse</param>
      /// <returns>TabPattern object, <see cref="TabPattern"/></returns>
      public static TabPattern GetTabPatternFromString(string tabPatternString)
      {
         // Accepts both the leader character and its keyword name; anything unrecognised yields
         // None.
         switch (tabPatternString)
         {
            case ".":
            case "dot":
               return TabPattern.Dot;
            case "-":
            case "hyphen":
               return TabPattern.Hyphen;
            case "_":
            case "underscore":
               return TabPattern.Underscore;
            case "\u2500":
               return TabPattern.Heavy;
            case "\u00b7":
            case "middleDot":
               return TabPattern.MiddleDot;
            case " ":
            case "none":
            default:
               return TabPattern.None;
         }
      }

      /// <summary>
      /// Parses a tabStopType from a string.
      /// </summary>
      /// <param name="tabTopTypeString">String to parse</param>
      /// <returns>TabStopType object, <see cref="TabStopType"/></returns>
      public static TabStopType GetTabStopTypeFromString(string tabTopTypeString)
      {
         // Any value other than center or left, including an empty string, is read as a right tab;
         // a null string throws.
         switch (tabTopTypeString.ToLowerInvariant())
         {
            case "c":
            case "center":
               return TabStopType.Center;
            case "l":
            case "left":
               return TabStopType.Left;
            case "r":
            case "right":
            default:
               return TabStopType.Right;
         }
      }

      /// <summary>
      /// Finds the last tab (if one exists) in the tab area of the current line.
      /// The tab area is the part of the line where tabs must be placed.
      /// </summary>
      /// <param name="lineParts">All prior parts on the line.</param>
      /// <returns>Index of last tab in the current line, if any; -1 otherwise.</returns>
      private static int GetLastTabAreaPosition(List<InlineLayoutPart> lineParts)
      {
         // Returns the index of the last tab in the line, scanning backwards from the end.
         int len = lineParts.Count;
         if (len == 0)
         {
            return NOT_FOUND;
         }

         // find the last tab area position (if it exists)
         for (int i = len - 1; i != NOT_FOUND; i--)
         {
            if (lineParts[i] is TabLayoutPart)
            {
               return i;
            }
         }
         return NOT_FOUND;
      }
   }
}
