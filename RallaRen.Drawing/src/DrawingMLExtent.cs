/*
 * Converts a DrawingML Extent's Cx and Cy into Width and Height through DrawingUtil.EMUToPixel.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    class DrawingMLExtent
    {
        public readonly float Width;
        public readonly float Height;

        public DrawingMLExtent(Extent extent)
        {
            // If either size is absent, both Width and Height stay 0, not just the missing one.
            if (extent == null || extent.Cx == null || extent.Cy == null || !extent.Cx.HasValue || !extent.Cy.HasValue)
            {
                return;
            }
            Width = DrawingUtil.EMUToPixel(extent.Cx.Value);
            Height = DrawingUtil.EMUToPixel(extent.Cy.Value);
        }
    }
}
