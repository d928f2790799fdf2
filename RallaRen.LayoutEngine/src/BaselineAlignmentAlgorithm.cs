/*
 * Puts the inline parts of one line on a shared baseline. Floating and overlayed parts are skipped
 * in both passes, so they neither set the baseline nor move.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
	internal static class BaselineAlignmentAlgorithm
	{
		public static void ProcessLine(List<InlineLayoutPart> lineObjects)
		{
			// Starts at 0, so a part with a zero or negative ascent never lowers the shared
			// baseline.
			float maxAscent = 0f;
			for (int i = 0; i != lineObjects.Count; i++)
			{
				if (!lineObjects[i].IsFloatingContent && !lineObjects[i].IsOverlayedContent)
				{
					maxAscent = Math.Max(lineObjects[i].InlineMetrics.Ascent, maxAscent);
				}
			}
			for (int j = 0; j != lineObjects.Count; j++)
			{
				if (!lineObjects[j].IsFloatingContent && !lineObjects[j].IsOverlayedContent)
				{
					// Example: ascents of 12 and 8 give maxAscent 12, so the 8 part moves down by
					// 4 and the 12 part stays where it is.
					lineObjects[j].Position.Y = lineObjects[j].Position.Y + (maxAscent - lineObjects[j].InlineMetrics.Ascent);
				}
			}
		}
	}
}
