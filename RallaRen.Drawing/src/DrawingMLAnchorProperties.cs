using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// Snapshot of the positioning and wrapping attributes of an anchored drawing; every field is
    /// read-only once constructed.
    /// </summary>
    class DrawingMLAnchorProperties
    {
        // Flag indicating whether or not overlapping is allowed between object
        public readonly bool AllowOverlap;
        // Flag to display the element behind the document of not
        public readonly bool BehindDoc;
        // Left distance (in EMU) from the anchored object to the surrounding text
        public readonly uint DistL;
        // Top distance (in EMU) from the anchored object to the surrounding text
        public readonly uint DistT;
        // Right distance (in EMU) from the anchored object to the surrounding text
        public readonly uint DistR;
        // Bottom distance (in EMU) from the anchored object to the surrounding text
        public readonly uint DistB;
        // Indicating whether to display the object
        public readonly bool Hidden;
        // Flag indicating whether the object is laid out inside a table cell
        public readonly bool LayoutInCell;
        // Z-ordering of the anchored object (the relative height of the drawn object)
        public readonly uint ZOrdering;
        // Whether the object is positioned using the simple position
        public readonly bool UseSimplePos;

        // Extent of the object
        public readonly DrawingMLExtent Extent;
        public readonly DrawingMLEffectExtent EffectExtent;

        public readonly DrawingMLSimplePosition SimplePosition;
        public readonly DrawingMLHorizontalPosition HorizontalPosition;
        public readonly DrawingMLVerticalPosition VerticalPosition;

        // Whether the drawing object uses top&bottom wrapping mode
        public readonly bool WrapTopBottom;
        // Whether the drawing object uses square wrapping mode
        public readonly bool WrapSquare;
        // Whether the drawing object uses none wrapping mode
        public readonly bool WrapNone;

        /// <summary>
        /// Attributes that are absent keep their defaults: false or 0.
        /// </summary>
        protected DrawingMLAnchorProperties(Anchor anchor)
        {
            if (anchor.AllowOverlap != null && anchor.AllowOverlap.HasValue)
            {
                AllowOverlap = anchor.AllowOverlap.Value;
            }

            if (anchor.BehindDoc != null && anchor.BehindDoc.HasValue)
            {
                BehindDoc = anchor.BehindDoc.Value;
            }

            if (anchor.DistanceFromLeft != null && anchor.DistanceFromLeft.HasValue)
            {
                DistL = anchor.DistanceFromLeft.Value;
            }

            if (anchor.DistanceFromTop != null && anchor.DistanceFromTop.HasValue)
            {
                DistT = anchor.DistanceFromTop.Value;
            }

            if (anchor.DistanceFromRight != null && anchor.DistanceFromRight.HasValue)
            {
                DistR = anchor.DistanceFromRight.Value;
            }

            if (anchor.DistanceFromBottom != null && anchor.DistanceFromBottom.HasValue)
            {
                DistB = anchor.DistanceFromBottom.Value;
            }

            if (anchor.Hidden != null && anchor.Hidden.HasValue)
            {
                Hidden = anchor.Hidden.Value;
            }

            if (anchor.LayoutInCell != null && anchor.LayoutInCell.HasValue)
            {
                LayoutInCell = anchor.LayoutInCell.Value;
            }

            if (anchor.RelativeHeight != null && anchor.RelativeHeight.HasValue)//DrawingML
            {
                ZOrdering = anchor.RelativeHeight.Value;
            }

            if (anchor.SimplePos != null && anchor.SimplePos.HasValue)
            {
                UseSimplePos = anchor.SimplePos.Value;
            }

            // These wrappers accept null children and leave their values at zero when the child is
            // missing.
            Extent = new DrawingMLExtent(anchor.Extent);
            EffectExtent = new DrawingMLEffectExtent(anchor.EffectExtent);

            SimplePosition = new DrawingMLSimplePosition(anchor.SimplePosition);
            VerticalPosition = new DrawingMLVerticalPosition(anchor.VerticalPosition);
            HorizontalPosition = new DrawingMLHorizontalPosition(anchor.HorizontalPosition);
            // EffectExtent is built a second time from the same source, which gives the same
            // result as the assignment above.
            EffectExtent = new DrawingMLEffectExtent(anchor.EffectExtent);

            // The wrap flags only record whether the child is present. Tight wrapping is reported
            // as square, and more than one flag can be true at once.
            WrapTopBottom = anchor.GetFirstChild<WrapTopBottom>() != null;
            WrapNone = anchor.GetFirstChild<WrapNone>() != null;
            WrapSquare = anchor.GetFirstChild<WrapSquare>() != null || anchor.GetFirstChild<WrapTight>() != null;
        }

        /// <summary>
        /// Used for elements that are not anchors, so every field keeps its default and Extent and
        /// the positions stay null.
        /// </summary>
        protected DrawingMLAnchorProperties()
        { }

        /// <summary>
        /// Accepts any element; anything that is not an Anchor gives the empty instance instead of
        /// failing.
        /// </summary>
        public static DrawingMLAnchorProperties Create(OpenXmlElement element)
        {
            if (element is DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor) // DrawingML
            {
                return new DrawingMLAnchorProperties(element as DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor);
            }
            else
            {
                return new DrawingMLAnchorProperties();
            }
        }
    }
}
