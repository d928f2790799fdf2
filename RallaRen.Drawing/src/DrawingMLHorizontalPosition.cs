/*
 * Wraps a WordprocessingML horizontal position element as read-only values: the anchor it is
 * measured from, an offset converted from EMUs to pixels, and an alignment string.
 */
using System;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    internal class DrawingMLHorizontalPosition
    {
        public readonly HorizontalRelativePositionValues RelativeTo = HorizontalRelativePositionValues.Column;
        public readonly float Offset = 0;
        public readonly string Alignment = string.Empty;

        public DrawingMLHorizontalPosition(HorizontalPosition horizontalPosition)
        {
            RelativeTo = horizontalPosition.RelativeFrom.Value;

            // Offset stays 0 when the position offset child is missing or its text is empty, and
            // text that Convert.ToInt64 cannot read throws.
            if (horizontalPosition.PositionOffset != null && !string.IsNullOrEmpty(horizontalPosition.PositionOffset.Text))
            {
                Offset = DrawingUtil.EMUToPixel(Convert.ToInt64(horizontalPosition.PositionOffset.Text));
            }

            if (horizontalPosition.HorizontalAlignment != null)
            {
                Alignment = horizontalPosition.HorizontalAlignment.Text;
            }
        }
    }
}
