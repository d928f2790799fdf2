/*
 * Wraps a WordprocessingML vertical position element as its relative-from anchor, a pixel offset
 * converted from EMUs, and the vertical alignment text.
 */
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    internal class DrawingMLVerticalPosition
    {
        public readonly VerticalRelativePositionValues RelativeTo = VerticalRelativePositionValues.Paragraph;
        public readonly float Offset = 0;
        public readonly string Alignment = string.Empty;

        public DrawingMLVerticalPosition(VerticalPosition verticalPosition)
        {
            RelativeTo = verticalPosition.RelativeFrom.Value;

            // Without a usable offset the value stays 0, and text that long.Parse cannot read
            // throws; Alignment stays empty when there is no alignment child.
            if (verticalPosition.PositionOffset!=null && !string.IsNullOrEmpty(verticalPosition.PositionOffset.Text))
            {
                Offset = DrawingUtil.EMUToPixel(long.Parse(verticalPosition.PositionOffset.Text));
            }

            if (verticalPosition.VerticalAlignment != null )
            {
                Alignment = verticalPosition.VerticalAlignment.Text;
            }
        }
    }
}
