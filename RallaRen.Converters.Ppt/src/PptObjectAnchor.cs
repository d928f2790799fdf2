using System;

namespace RallaRen
{
    /// <summary>
    /// The rectangle of a drawing in 96 dpi pixels: from a client anchor (master units, 576 per
    /// inch), or from a child anchor or group record (in the group's own coordinates, scaled the
    /// same way and placed by PlaceHolder).
    /// </summary>
    internal class PptObjectAnchor
    {
        private const float MasterToPx = 96f / 576f;

        public float Left { get; private set; }
        public float Top { get; private set; }
        public float Right { get; private set; }
        public float Bottom { get; private set; }

        public float X { get { return Left; } }
        public float Y { get { return Top; } }
        public float Width { get { return Right - Left; } }
        public float Height { get { return Bottom - Top; } }

        public PptObjectAnchor(RectangleRecord rectangle)
        {
            Set(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
        }

        /// <summary>A client anchor: SmallRectStruct (top, left, right, bottom as 16 bits) or RectStruct (32 bits).</summary>
        public PptObjectAnchor(ClientAnchorRecord clientAnchor)
        {
            byte[] b = clientAnchor.Bytes;
            if (b.Length >= 16)
                Set(BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 8), BitConverter.ToInt32(b, 12));
            else if (b.Length >= 8)
                Set(BitConverter.ToInt16(b, 2), BitConverter.ToInt16(b, 0), BitConverter.ToInt16(b, 4), BitConverter.ToInt16(b, 6));
        }

        public PptObjectAnchor(ClientAnchorRecord clientAnchor, double rotation)
            : this(clientAnchor)
        {
            Rotate(rotation);
        }

        public PptObjectAnchor(RectangleRecord rectangle, double rotation)
            : this(rectangle)
        {
            Rotate(rotation);
        }

        private void Set(int left, int top, int right, int bottom)
        {
            Left = left * MasterToPx;
            Top = top * MasterToPx;
            Right = right * MasterToPx;
            Bottom = bottom * MasterToPx;
        }

        /// <summary>
        /// A shape turned by about a quarter turn is stored with the bounds of the turned shape:
        /// its own rectangle has width and height swapped about the same center.
        /// </summary>
        private void Rotate(double rotation)
        {
            double angle = ((rotation % 360) + 360) % 360;
            if ((angle >= 45 && angle < 135) || (angle >= 225 && angle < 315))
            {
                float cx = (Left + Right) / 2, cy = (Top + Bottom) / 2, w = Width, h = Height;
                Left = cx - h / 2;
                Right = cx + h / 2;
                Top = cy - w / 2;
                Bottom = cy + w / 2;
            }
        }
    }

    /// <summary>The place of a drawing on the slide, in pixels, after the groups around it are applied.</summary>
    internal class PlaceHolder
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public static PlaceHolder GetPlaceHolder(DrawingObject drawing)
        {
            PlaceHolder holder = new PlaceHolder();
            PptObjectAnchor anchor = drawing.Anchor;
            if (anchor == null)
                return holder;
            holder.X = anchor.X;
            holder.Y = anchor.Y;
            holder.Width = anchor.Width;
            holder.Height = anchor.Height;

            // Each group maps its coordinate system onto its own anchor in the group above it.
            for (PptGroupObject group = drawing.GetParent<PptGroupObject>(); group != null; group = group.GetParent<PptGroupObject>())
            {
                PptObjectAnchor system = group.CoordinateSystem, place = group.Anchor;
                if (system == null || place == null || system.Width == 0 || system.Height == 0)
                    continue;
                float sx = place.Width / system.Width, sy = place.Height / system.Height;
                holder.X = place.X + (holder.X - system.X) * sx;
                holder.Y = place.Y + (holder.Y - system.Y) * sy;
                holder.Width *= sx;
                holder.Height *= sy;
            }
            return holder;
        }
    }
}
