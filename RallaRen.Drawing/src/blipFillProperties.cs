/*
 * Extracts the picture-fill details a renderer needs: the embedded image relationship id, the
 * source crop rectangle, and a transparent color taken from a color-change effect.
 */
using System.Drawing;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    internal class BlipFillProperties
    {
        public readonly string EmbededRef = string.Empty;
        public readonly SourceRectangle SourceRectangle;
        public readonly Color TransparentColor = Color.Empty;
        public BlipFillProperties(OpenXmlCompositeElement blipFill)
        {
            // A null argument leaves the reference empty, the rectangle null and the transparent
            // color empty.
            if (blipFill == null) return;
            
            var blip = blipFill.GetFirstChild<Blip>();
            if (blip != null && blip.Embed != null && blip.Embed.HasValue)
                EmbededRef = blip.Embed.Value;

            SourceRectangle = blipFill.GetFirstChild<SourceRectangle>();

            // The null-conditional lets a fill with no blip child skip the color-change step.
            var colorChange = blip?.GetFirstChild<ColorChange>();
            if (colorChange != null)
            {
                Alpha alpha = null;
                // Alpha defaults to 100 when the target color has no alpha child, so a color
                // change without an explicit alpha of 0 sets no transparent color.
                int alphaValue = 100;
                if (colorChange.ColorTo != null && colorChange.ColorTo.RgbColorModelHex != null)
                    alpha = colorChange.ColorTo.RgbColorModelHex.GetFirstChild<Alpha>();
                if (alpha != null && alpha.Val != null && alpha.Val.HasValue)
                    alphaValue = alpha.Val.Value;
                if (alphaValue == 0)
                {
                    //value of alpha will be 0 to denote a transparent color, then we extract transparent color key from colorfrom
                    if (colorChange.ColorFrom != null && colorChange.ColorFrom.RgbColorModelHex != null
                        && colorChange.ColorFrom.RgbColorModelHex.Val!=null &&  colorChange.ColorFrom.RgbColorModelHex.Val.HasValue)
                    {
                        TransparentColor = ColorHelper.ParseColorString(colorChange.ColorFrom.RgbColorModelHex.Val.Value);
                    }
                }
            }
        }
    }
}
