using RallaRen.OpenXmlDrawing;
using DocumentFormat.OpenXml.Drawing;
using System.Xml;

namespace RallaRen
{
  class SolidFillConverter
  {
    public static void Convert(XlsXResources resources, SolidFill solidFill, XmlWriter xmlWriter)
    {
    }

    /// <summary>
    /// Returns the fill's color as RGB text, or an empty string when no color child is present.
    /// </summary>
    public static string GetRgbForSolidFill(XlsXResources resources, SolidFill solidFill)
    {
      DrawingColor drawingColor = null;

      // Later checks overwrite earlier ones, so when several color children are set, preset wins,
      // then HSL, hex, percentage, scheme.
      if (solidFill.SchemeColor != null)
      {
        // Needs WorkbookResources to be set, otherwise reading SchemeColorHandler throws.
        drawingColor = new DrawingSchemeColor(solidFill.SchemeColor, resources.WorkbookResources.SchemeColorHandler);
      }

      if (solidFill.RgbColorModelPercentage != null)
      {
        drawingColor = new DrawingRgbColorPercentage(solidFill.RgbColorModelPercentage);
      }

      if (solidFill.RgbColorModelHex != null)
      {
        drawingColor = new DrawingRgbColorHex(solidFill.RgbColorModelHex);
      }

      if (solidFill.HslColor != null)
      {
        drawingColor = new DrawingHslColor(solidFill.HslColor);
      }

      if (solidFill.PresetColor != null)
      {
        drawingColor = new DrawingPresetColor(solidFill.PresetColor);
      }

      if (drawingColor == null)
      {
        return string.Empty;
      }

      return drawingColor.RGBColor;
    }
  }
}
