/*
 * Reads the 2D transform of a shape or group: extents and offset kept as raw EMU values, rotation,
 * and horizontal and vertical flip flags. When the element is a group transform it also reads the
 * child extents and child offset. Missing elements or attribute values leave the matching fields
 * at 0 or false, and a null element leaves every field at its default.
 */
using DocumentFormat.OpenXml;

namespace RallaRen
{
    internal class Transform2DProperties
    {
        public readonly long ExtentsWdith;
        public readonly long ExtentsHeight;
        public readonly long OffsetX;
        public readonly long OffsetY;
        public readonly bool HasFlipH;
        public readonly bool HasFlipV;
        public readonly int Rotation;

        // In case of Group Shape Properties
        public readonly long ChildExtentsWdith;
        public readonly long ChildExtentsHeight;
        public readonly long ChildOffsetX;
        public readonly long ChildOffsetY;

        public readonly bool IsGroupedObjectTranform = false;

        public Transform2DProperties(OpenXmlCompositeElement element)
        {
            if (element == null) return;

            if (element is DocumentFormat.OpenXml.Drawing.TransformGroup)
                IsGroupedObjectTranform = true;

            var extents = element.GetFirstChild<DocumentFormat.OpenXml.Drawing.Extents>();
            if (extents != null)
            {
                ExtentsWdith = extents.Cx != null && extents.Cx.HasValue ? extents.Cx.Value : 0;
                ExtentsHeight = extents.Cy != null && extents.Cy.HasValue ? extents.Cy.Value : 0;
            }

            var offset = element.GetFirstChild<DocumentFormat.OpenXml.Drawing.Offset>();
            if (offset != null)
            {
                OffsetX = offset.X != null && offset.X.HasValue ? offset.X.Value : 0;
                OffsetY = offset.Y != null && offset.Y.HasValue ? offset.Y.Value : 0;
            }

            // Attributes are scanned by local name, and any attribute other than rot, flipH and
            // flipV is ignored.
            foreach (OpenXmlAttribute attr in element.GetAttributes())
            {
                switch (attr.LocalName)
                {
                    // rot is parsed as an int with no unit conversion, so rot="5400000" gives
                    // Rotation 5400000, while text that does not parse or exceeds the int range
                    // leaves Rotation at 0.
                    case "rot":     int.TryParse(attr.Value, out Rotation);
                        break;
                    case "flipH":
                        // Only "true" in any letter case or "1" sets the flag, and "0", "false" or
                        // any other value leaves it false.
                        if (attr.Value.Equals(bool.TrueString, System.StringComparison.InvariantCultureIgnoreCase) || attr.Value.Equals("1"))
                        {
                            HasFlipH = true;
                        }
                        break;
                    case "flipV":
                        if (attr.Value.Equals(bool.TrueString, System.StringComparison.InvariantCultureIgnoreCase) || attr.Value.Equals("1"))
                        {
                            HasFlipV = true;
                        }
                        break;
                }
            }

            // Child extents and child offset are read only for TransformGroup elements, so for a
            // plain xfrm they stay 0.
            if (IsGroupedObjectTranform)
            {
                var childExtents = element.GetFirstChild<DocumentFormat.OpenXml.Drawing.ChildExtents>();
                var chOffset = element.GetFirstChild<DocumentFormat.OpenXml.Drawing.ChildOffset>();

                if (childExtents != null)
                {
                    ChildExtentsWdith = childExtents.Cx != null && childExtents.Cx.HasValue ? childExtents.Cx.Value : 0;
                    ChildExtentsHeight = childExtents.Cy != null && childExtents.Cy.HasValue ? childExtents.Cy.Value : 0;
                }

                if (chOffset != null)
                {
                    ChildOffsetX = chOffset.X != null && chOffset.X.HasValue ? chOffset.X.Value : 0;
                    ChildOffsetY = chOffset.Y != null && chOffset.Y.HasValue ? chOffset.Y.Value : 0;
                }
            }
        }
    }
}
