/*
 * Turns a spreadsheet colour into a six-digit lowercase hex string. Red, green and blue are filled
 * from an indexed palette entry, then an ARGB value, then a theme colour, each later source
 * overwriting the earlier. A tint, when present, is applied last in HSL space and converted back
 * to bytes. A null colour leaves every channel at zero, so RGBColor gives "000000".
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System;

namespace RallaRen
{
	/// <summary>
	/// Class to parse excel color type to css string
	/// </summary>
	internal class ColorTypeConverter
	{
		private byte m_red = 0;
		private byte m_green = 0;
		private byte m_blue = 0;

		private double m_hue;
		private double m_sat;
		private double m_lum;

		private byte m_alpha = 255;
	
		public ColorTypeConverter(ColorType colorType, XlsXResources resources)
		{
			if (colorType == null)
			{
				return;
			}

			if ((colorType.Indexed != null) && (colorType.Indexed.HasValue))
			{
				// The palette lookup yields a six-character hex string; an empty result leaves the
				// channels as they were.
				String predefinedColor = PredefinedColors.GetHexaColorFromId((ushort)colorType.Indexed.Value);
				if (predefinedColor != string.Empty)
				{
					m_red = byte.Parse(predefinedColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
					m_green = byte.Parse(predefinedColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
					m_blue = byte.Parse(predefinedColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
				}
			}

			// Rgb is read as AARRGGBB, e.g. "80FF0000" gives alpha 128, red 255, green 0, blue 0.
			if ((colorType.Rgb != null) && (colorType.Rgb.HasValue))
			{
				m_alpha = byte.Parse(colorType.Rgb.Value.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
				m_red = byte.Parse(colorType.Rgb.Value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
				m_green = byte.Parse(colorType.Rgb.Value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
				m_blue = byte.Parse(colorType.Rgb.Value.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
			}

			if ((colorType.Theme != null) && (colorType.Theme.HasValue))
			{
				DocumentFormat.OpenXml.Drawing.Color2Type color = resources.WorkbookResources.ThemeColorList[(int)colorType.Theme.Value];
				// The theme index goes through GetColor2TypeByThemeIndex. Both ARGB and HSL are
				// kept so a later tint can start from the theme's HSL.
				DrawingColor2Type colorTheme = new DrawingColor2Type(GetColor2TypeByThemeIndex((int)colorType.Theme.Value, resources));

				m_alpha = colorTheme.ARGB.Alpha;
				m_red = colorTheme.ARGB.Red;
				m_green = colorTheme.ARGB.Green;
				m_blue = colorTheme.ARGB.Blue;

				m_hue = colorTheme.HSL.Hue;
				m_sat = colorTheme.HSL.Sat;
				m_lum = colorTheme.HSL.Lum;
			}

			if ((colorType.Tint != null) && (colorType.Tint.HasValue))
			{
				if (!((colorType.Theme != null) && (colorType.Theme.HasValue)))
				{
					// Without a theme, the current bytes are written as uppercase hex and wrapped
					// in a drawing colour only to obtain their HSL values.
					DrawingColor2Type colorRgb = new DrawingColor2Type(new DocumentFormat.OpenXml.Drawing.Dark1Color(new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = RGBColor.ToUpperInvariant() }));
					m_hue = colorRgb.HSL.Hue;
					m_sat = colorRgb.HSL.Sat;
					m_lum = colorRgb.HSL.Lum;
				}

				// Positive tint lightens toward white: tint 0.4 on luminance 0.5 gives 0.5 * 0.6 +
				// 0.4 = 0.7.
				if (colorType.Tint.Value > 0)
				{
					// Hue and saturation come from the theme colour, or from the Rgb or Indexed
					// colour when no theme is given.
					m_lum = m_lum * (1 - colorType.Tint.Value) + colorType.Tint.Value;
				}
				else
				{
					// Negative tint darkens toward black: tint -0.25 on luminance 0.8 gives 0.8 *
					// 0.75 = 0.6. A zero tint falls here and leaves luminance unchanged.
					m_lum = m_lum * (1 + colorType.Tint.Value);
				}

				RallaRen.OpenXmlDrawing.ARGB color = RallaRen.OpenXmlDrawing.DrawingColor.ConvertFromHsl(new RallaRen.OpenXmlDrawing.HSL(m_hue, m_sat, m_lum));

				m_alpha = color.Alpha;
				m_red = color.Red;
				m_green = color.Green;
				m_blue = color.Blue;
			}
		}

		/// <summary>
		/// Theme indexes 0 to 3 go through the scheme colour handler as Light1, Dark1, Light2 and
		/// Dark2 in that order; any other index reads ThemeColorList directly.
		/// </summary>
		private DocumentFormat.OpenXml.Drawing.Color2Type GetColor2TypeByThemeIndex(int colorThemeIdx, XlsXResources resources)
		{
			switch (colorThemeIdx)
			{
				case 0: return resources.WorkbookResources.SchemeColorHandler.GetColor(DocumentFormat.OpenXml.Drawing.SchemeColorValues.Light1);
				case 1: return resources.WorkbookResources.SchemeColorHandler.GetColor(DocumentFormat.OpenXml.Drawing.SchemeColorValues.Dark1);
				case 2: return resources.WorkbookResources.SchemeColorHandler.GetColor(DocumentFormat.OpenXml.Drawing.SchemeColorValues.Light2);
				case 3: return resources.WorkbookResources.SchemeColorHandler.GetColor(DocumentFormat.OpenXml.Drawing.SchemeColorValues.Dark2);
				default: return resources.WorkbookResources.ThemeColorList[colorThemeIdx];
			}
		}

		public string RGBColor
		{
			get
			{
				// Each byte is printed in lowercase hex and left-padded to two digits, e.g. 10
				// becomes "0a"; alpha is not part of the string.
				return (m_red.ToString("x").Length == 1 ? "0" + m_red.ToString("x") : m_red.ToString("x")) +
					(m_green.ToString("x").Length == 1 ? "0" + m_green.ToString("x") : m_green.ToString("x")) +
					(m_blue.ToString("x").Length == 1 ? "0" + m_blue.ToString("x") : m_blue.ToString("x"));
			}
		}
	}
}
