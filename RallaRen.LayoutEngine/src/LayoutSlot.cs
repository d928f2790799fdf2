using System;
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Horizontal band in a line. Content is placed left to right from X + ContentEndX, and
    /// AvailableWidth shrinks as content is placed.
    /// </summary>
    internal class LayoutSlot
    {
        public readonly List<InlineLayoutPart> Elements;
        private float _offsetX;

        public LayoutSlot(float x, float width)
        {
            Elements = new List<InlineLayoutPart>();
            AvailableWidth = width;
            Width = width;
            X = x;
        }

        /// <summary> Gets the x-position of the slot. </summary>
        public float X { get; private set; }

        public float ContentEndX
        {
            get
            {
                return _offsetX;
            }
        }

        /// <summary> Puts the element in the slot and adjust the position and available width. </summary>
        public void AddElement(InlineLayoutPart element)
        {
            // Floating content is kept but takes no width and keeps its position.
            if (element.IsFloatingContent)
            {
                Elements.Add(element);
            }
            else
            {
                Elements.Add(element);

                // Overlayed content is also left where it is and takes no width.
                if (!element.IsFloatingContent && !element.IsOverlayedContent)
                {
                    AvailableWidth -= element.Size.Width;
                    element.Position = new System.Drawing.PointF(X + _offsetX, element.Position.Y);
                    _offsetX += element.Size.Width;
                }
            }
        }

        /// <summary> Gets or sets the available width for new content in the slot. </summary>
        public float AvailableWidth { get; set; }

        /// <summary> Gets the width of the slot. </summary>
        public float Width { get; private set; }

        /// <summary> Add left margin to the slot. </summary>
        public void AddLeftMargin(float width)
        {
            // Clamped to the remaining width, so AvailableWidth never goes below zero through this
            // method.
            width = Math.Min(AvailableWidth, width);

            _offsetX += width;
            AvailableWidth -= width;
        }

        /// <summary> Adjust the available width without modifying any elements in the slot. </summary>
        public void ConsumeWidth(float width)
        {
            width = Math.Min(AvailableWidth, width);

            AvailableWidth -= width;
        }

        public override string ToString()
        {
            return string.Format("X={0}, Width={1}, ContentEndX={2}, AvailableWidth={3}", X, Width, ContentEndX, AvailableWidth);
        }
    }
}
