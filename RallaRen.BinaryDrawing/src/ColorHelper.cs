using System;
using System.Drawing;

namespace RallaRen {
	/// <summary>
	/// Class that provides color helper methods.
	/// </summary>
	internal class ColorHelper {
		/// <summary>
		/// takes an Html color string and returns the corresponding System.Drawing.Color
		/// object or Color.Transparent in case parsing the color fails.
		/// </summary>
		/// <param name="color">The color to parse.</param>
		/// <returns>The color object of a color string.</returns>
		public static Color ParseColor(string color) {
			// Null or empty gives Transparent. A string that is neither 6 nor 8 hex digits after
			// the '#' gives opaque black, and non-hex characters make Convert.ToByte throw.
			if (string.IsNullOrEmpty(color)) { return Color.Transparent; }
			byte alpha = 255;
			byte red = 0;
			byte green = 0;
			byte blue = 0;
			if (color.StartsWith("#")) {
				color = color.Remove(0, 1);
			}

			// Eight digits are read as AARRGGBB.
			if (color.Length == 8) {
				alpha = Convert.ToByte(color.Substring(0, 2), 16);
				color = color.Remove(0, 2);
			}
			if (color.Length == 6) {
				red = Convert.ToByte(color.Substring(0, 2), 16);
				green = Convert.ToByte(color.Substring(2, 2), 16);
				blue = Convert.ToByte(color.Substring(4, 2), 16);
			}
			return Color.FromArgb(alpha, red, green, blue);
		}
	}
}
