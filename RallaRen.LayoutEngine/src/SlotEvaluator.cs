using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   /// This class creates layout slots which are available line segments needed for floating objects.
   /// Floating objects are layout origins that have TextWrap = Square.
   /// </summary>
   internal class SlotEvaluator
   {
      /// <summary>
      /// Creates a new instance of a slot evaluator for floating objects text wrapping analysis.
      /// </summary>
      /// <param name="pageContentSize">
      /// This is a rectangle in which layout origins for floating objects text wrapping can be found.
      /// </param>
      public SlotEvaluator(SizeF pageContentSize)
      {
         _pageContentSize = pageContentSize;
         _deniedRegions = new List<DeniedRegion>();
         _lineStarts = new List<float>();
      }

      /// <summary>
      /// Initializes a new instance by copying the state of another. This is required for running a slot evaluation
      /// of a paragraph object in the context of other floating objects (denied regions) that are laid out prior to the paragraph.
      /// </summary>
      public SlotEvaluator(SlotEvaluator source)
      {
         _deniedRegions =  new List<DeniedRegion>(source._deniedRegions);
         _pageContentSize = source._pageContentSize;
         _lineStarts =  new List<float>(source._lineStarts);
      }

      public class DeniedRegion
      {
         public DeniedRegion(RectangleF region, Object owner)
         {
            Region = region;
            Owner = owner;
         }

         public RectangleF Region
         {
            get;
            set;
         }

         public Object Owner
         {
            get;
            set;
         }
      }

      /// <summary>
      /// Add a rectangle region that is not available for fits in objects.
      /// It is used for text wrapping, Square layout.
      /// </summary>
      /// <param name="deniedRegion">
      /// The denied region rectangle.
      /// </param>
      /// <param name="owner">
      /// The object for that the region was created for.
      /// </param>
      public void AddDeniedRegion(RectangleF deniedRegion, Object owner)
      {
         _deniedRegions.Add(new DeniedRegion(deniedRegion, owner));
         // Regions are kept sorted by left edge so that GetSlots can walk them left to right and
         // carve the line into gaps in order.
         _deniedRegions = _deniedRegions.OrderBy(x => x.Region.X).ToList();
         // Line starts are the bottoms of all regions in ascending order; GetNextLine and
         // GetNextLineStart use them as the candidate positions to retry below an obstacle.
         _lineStarts = _deniedRegions.Select(x => x.Region.Bottom).OrderBy(x => x).ToList();
      }


      public void RemoveDeniedRegion(Object owner)
      {
         // Find returns null when the owner has no region, so IndexOf gives -1 and RemoveAt
         // throws; callers must only remove owners they added.
         DeniedRegion region = _deniedRegions.Find(x => x.Owner == owner);
         int idx = _deniedRegions.IndexOf(region);
         _deniedRegions.RemoveAt(idx);
         // Removes one matching bottom value, so two regions with the same bottom still leave one
         // entry for the other.
         _lineStarts.Remove(region.Region.Bottom);
      }

      /// <summary>
      /// Checks if a given rectangular area intersects with any of the registered denied regions.
      /// </summary>
      /// <param name="region">
      /// The rectangular area to be checked.
      /// </param>
      /// <returns>
      /// True if any denied rectangle region intersects the area to be checked, false otherwise.
      /// </returns>
      public bool IntersectsDeniedRegions(RectangleF region)
      {
         return _deniedRegions.Any(x => x.Region.IntersectsWith(region));
      }

      /// <summary>
      /// Constructs an array of available slots based on the specified text line rectangle and registered denied regions.
      /// </summary>
      /// <param name="line">
      /// The rectangular area of a text line.
      /// </param>
      /// <returns>
      /// An array of available slots for text placement without intersection with denied regions.
      /// </returns>
      public LayoutSlot[] GetSlots(RectangleF line)
      {
         var slots = new List<LayoutSlot>();

         float slotStart = line.X;
         bool bFoundDeniedIntersection = false;

         foreach (DeniedRegion deniedRegion in _deniedRegions)
         {

            if (!line.IntersectsWith(deniedRegion.Region))
            {
               continue;
            }

            bFoundDeniedIntersection = true;

            // Width of the gap between the end of the previous obstacle and this region's left
            // edge; it can be negative when regions overlap horizontally.
            var availWidth = deniedRegion.Region.X - slotStart;


            // Gaps of 21 or less are dropped, e.g. regions at X 100 and 115 after one ending at
            // 100 leave 15, so no slot is made there.
            if (availWidth > MinimalAvailableSlotWidth)
            {
               slots.Add(new LayoutSlot(slotStart, availWidth));
            }

            // Overlapping regions with a smaller right edge must not move slotStart backwards, since
            // regions are ordered by X and not by Right.
            slotStart = Math.Max(slotStart, deniedRegion.Region.Right);
         }

         if (bFoundDeniedIntersection)
         {
            // The trailing gap runs to the page content width, not to the line's right edge.
            var availWidth = _pageContentSize.Width - slotStart;
            if (availWidth > MinimalAvailableSlotWidth)
            {
               slots.Add(new LayoutSlot(slotStart, availWidth));
            }
         }

         // The result is never empty: either a zero-width slot marks a fully blocked line, or a
         // single full-width slot is returned.
         if (slots.Count == 0)
         {
            if(bFoundDeniedIntersection)
            {
               //There are denied regions that intersect with the line, but no slots are left.
               var lastSlot = new LayoutSlot(slotStart, 0);
               Logger.Debug(string.Format("Corner case: added an empty slot: {0}", lastSlot));
               slots.Add(lastSlot);
            }
            else
            {
               //There are no denied regions that intersect with the line, so this is a full width line.
               var lastSlot = new LayoutSlot(line.X, _pageContentSize.Width - line.X);
               Logger.Debug(string.Format("Corner case: added a full-width slot: {0}", lastSlot));
               slots.Add(lastSlot);
            }
         }

         return slots.ToArray();
      }

      /// <summary>
      /// Constructs the next text line based on the specified vertical start coordinate and desired slot size
      /// using the registered denied regions.
      /// </summary>
      /// <param name="startY">
      /// The vertical coordinate to search the next environment line from.
      /// </param>
      /// <param name="desiredSlotSize">
      /// The size of the block that is awaiting to be fit into the next slot returned by the method.
      /// </param>
      /// <returns>
      /// <para>
      /// The next available line within the environment page, that currently accounts for two types of denied regions:</para>
      /// <para>1) square text wrap regions of other floating objects;</para>
      /// <para>2) caller page areas that are awaiting to be preserved, such as footnotes text or top/bottom page margins.</para>
      /// </returns>
      public LayoutLine GetNextLine(float startY, SizeF desiredSlotSize)
      {

         //Can the requested slot fit at the current vertical position?
         if (startY + desiredSlotSize.Height <= _pageContentSize.Height)
         {
            // The probe rectangle spans the whole content width from X 0, regardless of where the
            // text would start.
            var slot = GetSlots(new RectangleF(new PointF(0,startY), new SizeF(_pageContentSize.Width, desiredSlotSize.Height)));

            if (slot.Any(x => x.AvailableWidth >= desiredSlotSize.Width))
            {
               return new LayoutLine(startY, slot);
            }
         }
         
         // The desired slot doesn't fit at this vertical coordinate (startY), so we advance to the next
         // available "text line" position (either by the environment page height, or by another floating
         // object's square wrapping text layout).

         foreach (var line in _lineStarts.Select(x => x + 0.001f))
         {
            // Line starts are ascending, so skipping those at or above startY leaves only
            // positions further down the page.
            if (line <= startY)
            {
               continue;
            }

            // Because candidates ascend, once one overflows the page height every later one would
            // too, so null is returned at once.
            if (line + desiredSlotSize.Height > _pageContentSize.Height)
            {
               return null;
            }

            LayoutSlot[] availableSlots = GetSlots(new RectangleF(new PointF(0, line), new SizeF(_pageContentSize.Width, desiredSlotSize.Height)));

            if (availableSlots.Any(x => x.AvailableWidth >= desiredSlotSize.Width))
            {
               return new LayoutLine(line, availableSlots);
            }
         }
 
         // Null means the block fits nowhere on this page below startY.
         return null;
      }

      /// <summary>
      /// Gets the next available line position after the specified vertical coordinate.
      /// </summary>
      /// <param name="y">
      /// The vertical coordinate.
      /// </param>
      /// <returns>
      /// The next line vertical start position after the given "y" parameter in the current page.
      /// This function takes into account other floating objects that contribute to the denied text areas.
      /// </returns>
      public float GetNextLineStart(float y)
      {
         float? nextLine = null;
         foreach (float line in _lineStarts)
         {
            // The first line start strictly greater than y wins because the list is sorted; with
            // none left the page height is the next start.
            if (line <= y)
            {
               continue;
            }

            nextLine = line;
            break;
         }

         if (nextLine != null)
         {
            return nextLine.Value;
         }

         return _pageContentSize.Height;
      }

      public override string ToString()
      {
         return "DeniedRegions=[" + String.Join(", ", _deniedRegions.Select(x => x.ToString()).ToArray()) + "]; LineStarts=[" + String.Join(", ", _lineStarts.Select(x => x.ToString()).ToArray()) + "]; PageContentSize=" + _pageContentSize.ToString();
      }

      /// <summary>
      /// Gaps narrower than or equal to this width are not offered as slots.
      /// </summary>
      private const float MinimalAvailableSlotWidth = 21f;

      private readonly SizeF _pageContentSize;


      private List<DeniedRegion> _deniedRegions;
      private List<float> _lineStarts;
   }
}
