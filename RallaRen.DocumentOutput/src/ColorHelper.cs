/*
 * Turns color strings into System.Drawing.Color values and formats colors back into hex and CSS
 * rgba text. A table of lowercase names is built once by the static constructor through
 * AddPredefinedColor and is checked first. Anything not found there is read as six or eight hex
 * digits: a red, green or blue part that cannot be read becomes 0, and a missing or bad alpha
 * becomes 255. The formatters that take a string all go through ParseColorString, while the ones
 * that take a Color only reorder and print the channels. A zero alpha is treated as transparent by
 * the RGB and HTML formatters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Xml.Xsl;
using System.Collections.Concurrent;

namespace RallaRen
{
    public static class ColorHelper
    {
        /// <summary>
        /// Written only by AddPredefinedColor during the static constructor and only read
        /// afterwards; every key is lowercase, which is why ParseColorString lowercases its input
        /// before the lookup.
        /// </summary>
        private static Dictionary<string, System.Drawing.Color> colorMap;
        /// <summary>
        /// Runs once, before the class is first used. Dictionary.Add throws on a repeated key, so
        /// listing a name twice would make this constructor fail and leave the whole class unusable
        /// with a TypeInitializationException.
        /// </summary>
        static ColorHelper()
        {
            colorMap = new Dictionary<string, System.Drawing.Color>(100);
            // Predefined colors
            AddPredefinedColor("auto", 0xff000000);
            // With every bit zero the alpha is 0, so 'none' parses to a fully transparent color,
            // which the formatters below print as 'transparent' or '000000'.
            AddPredefinedColor("none", 0x0);
            AddPredefinedColor("darkyellow", 0xFF808000);

            // Colors supported in Firefox and IE, there are 148 named colors.
            AddPredefinedColor("aliceblue", 0xfff0f8ff);
            AddPredefinedColor("antiquewhite", 0xfffaebd7);
            AddPredefinedColor("aqua", 0xff00ffff);
            AddPredefinedColor("aquamarine", 0xff7fffd4);
            AddPredefinedColor("azure", 0xfff0ffff);
            AddPredefinedColor("beige", 0xfff5f5dc);
            AddPredefinedColor("bisque", 0xffffe4c4);
            AddPredefinedColor("black", 0xff000000);
            AddPredefinedColor("blanchedalmond", 0xffffebcd);
            AddPredefinedColor("blue", 0xff0000ff);
            AddPredefinedColor("blueviolet", 0xff8a2be2);
            AddPredefinedColor("brown", 0xffa52a2a);
            AddPredefinedColor("burlywood", 0xffdeb887);
            AddPredefinedColor("cadetblue", 0xff5f9ea0);
            AddPredefinedColor("chartreuse", 0xff7fff00);
            AddPredefinedColor("chocolate", 0xffd2691e);
            AddPredefinedColor("coral", 0xffff7f50);
            AddPredefinedColor("cornflowerblue", 0xff6495ed);
            AddPredefinedColor("cornsilk", 0xfffff8dc);
            AddPredefinedColor("crimson", 0xffdc143c);
            AddPredefinedColor("cyan", 0xff00ffff);
            AddPredefinedColor("darkblue", 0xff00008b);
            AddPredefinedColor("darkcyan", 0xff008b8b);
            AddPredefinedColor("darkgoldenrod", 0xffb8860b);
            AddPredefinedColor("darkgray", 0xffa9a9a9);
            AddPredefinedColor("darkgreen", 0xff006400);
            AddPredefinedColor("darkkhaki", 0xffbdb76b);
            AddPredefinedColor("darkmagenta", 0xff8b008b);
            AddPredefinedColor("darkolivegreen", 0xff556b2f);
            AddPredefinedColor("darkorange", 0xffff8c00);
            AddPredefinedColor("darkorchid", 0xff9932cc);
            AddPredefinedColor("darkred", 0xff8b0000);
            AddPredefinedColor("darksalmon", 0xffe9967a);
            AddPredefinedColor("darkseagreen", 0xff8fbc8f);
            AddPredefinedColor("darkslateblue", 0xff483d8b);
            AddPredefinedColor("darkslategray", 0xff2f4f4f);
            AddPredefinedColor("darkturquoise", 0xff00ced1);
            AddPredefinedColor("darkviolet", 0xff9400d3);
            AddPredefinedColor("deeppink", 0xffff1493);
            AddPredefinedColor("deepskyblue", 0xff00bfff);
            AddPredefinedColor("dimgray", 0xff696969);
            AddPredefinedColor("dodgerblue", 0xff1e90ff);
            AddPredefinedColor("firebrick", 0xffb22222);
            AddPredefinedColor("floralwhite", 0xfffffaf0);
            AddPredefinedColor("forestgreen", 0xff228b22);
            AddPredefinedColor("fuchsia", 0xffff00ff);
            AddPredefinedColor("gainsboro", 0xffdcdcdc);
            AddPredefinedColor("ghostwhite", 0xfff8f8ff);
            AddPredefinedColor("gold", 0xffffd700);
            AddPredefinedColor("goldenrod", 0xffdaa520);
            AddPredefinedColor("gray", 0xff808080);
            AddPredefinedColor("green", 0xff008000);
            AddPredefinedColor("greenyellow", 0xffadff2f);
            AddPredefinedColor("honeydew", 0xfff0fff0);
            AddPredefinedColor("hotpink", 0xffff69b4);
            AddPredefinedColor("indianred", 0xffcd5c5c);
            AddPredefinedColor("indigo", 0xff4b0082);
            AddPredefinedColor("ivory", 0xfffffff0);
            AddPredefinedColor("khaki", 0xfff0e68c);
            AddPredefinedColor("lavender", 0xffe6e6fa);
            AddPredefinedColor("lavenderblush", 0xfffff0f5);
            AddPredefinedColor("lawngreen", 0xff7cfc00);
            AddPredefinedColor("lemonchiffon", 0xfffffacd);
            AddPredefinedColor("lightblue", 0xffadd8e6);
            AddPredefinedColor("lightcoral", 0xfff08080);
            AddPredefinedColor("lightcyan", 0xffe0ffff);
            AddPredefinedColor("lightgoldenrodyellow", 0xfffafad2);
            AddPredefinedColor("lightgray", 0xffd3d3d3);
            AddPredefinedColor("lightgreen", 0xff90ee90);
            AddPredefinedColor("lightpink", 0xffffb6c1);
            AddPredefinedColor("lightsalmon", 0xffffa07a);
            AddPredefinedColor("lightseagreen", 0xff20b2aa);
            AddPredefinedColor("lightskyblue", 0xff87cefa);
            AddPredefinedColor("lightslategray", 0xff778899);
            AddPredefinedColor("lightsteelblue", 0xffb0c4de);
            AddPredefinedColor("lightyellow", 0xffffffe0);
            AddPredefinedColor("lime", 0xff00ff00);
            AddPredefinedColor("limegreen", 0xff32cd32);
            AddPredefinedColor("linen", 0xfffaf0e6);
            AddPredefinedColor("magenta", 0xffff00ff);
            AddPredefinedColor("maroon", 0xff800000);
            AddPredefinedColor("mediumaquamarine", 0xff66cdaa);
            AddPredefinedColor("mediumblue", 0xff0000cd);
            AddPredefinedColor("mediumorchid", 0xffba55d3);
            AddPredefinedColor("mediumpurple", 0xff9370db);
            AddPredefinedColor("mediumseagreen", 0xff3cb371);
            AddPredefinedColor("mediumslateblue", 0xff7b68ee);
            AddPredefinedColor("mediumspringgreen", 0xff00fa9a);
            AddPredefinedColor("mediumturquoise", 0xff48d1cc);
            AddPredefinedColor("mediumvioletred", 0xffc71585);
            AddPredefinedColor("midnightblue", 0xff191970);
            AddPredefinedColor("mintcream", 0xfff5fffa);
            AddPredefinedColor("mistyrose", 0xffffe4e1);
            AddPredefinedColor("moccasin", 0xffffe4b5);
            AddPredefinedColor("navajowhite", 0xffffdead);
            AddPredefinedColor("navy", 0xff000080);
            AddPredefinedColor("oldlace", 0xfffdf5e6);
            AddPredefinedColor("olive", 0xff808000);
            AddPredefinedColor("olivedrab", 0xff6b8e23);
            AddPredefinedColor("orange", 0xffffa500);
            AddPredefinedColor("orangered", 0xffff4500);
            AddPredefinedColor("orchid", 0xffda70d6);
            AddPredefinedColor("palegoldenrod", 0xffeee8aa);
            AddPredefinedColor("palegreen", 0xff98fb98);
            AddPredefinedColor("paleturquoise", 0xffafeeee);
            AddPredefinedColor("palevioletred", 0xffdb7093);
            AddPredefinedColor("papayawhip", 0xffffefd5);
            AddPredefinedColor("peachpuff", 0xffffdab9);
            AddPredefinedColor("peru", 0xffcd853f);
            AddPredefinedColor("pink", 0xffffc0cb);
            AddPredefinedColor("plum", 0xffdda0dd);
            AddPredefinedColor("powderblue", 0xffb0e0e6);
            AddPredefinedColor("purple", 0xff800080);
            AddPredefinedColor("red", 0xffff0000);
            AddPredefinedColor("rosybrown", 0xffbc8f8f);
            AddPredefinedColor("royalblue", 0xff4169e1);
            AddPredefinedColor("saddlebrown", 0xff8b4513);
            AddPredefinedColor("salmon", 0xfffa8072);
            AddPredefinedColor("sandybrown", 0xfff4a460);
            AddPredefinedColor("seagreen", 0xff2e8b57);
            AddPredefinedColor("seashell", 0xfffff5ee);
            AddPredefinedColor("sienna", 0xffa0522d);
            AddPredefinedColor("silver", 0xffc0c0c0);
            AddPredefinedColor("skyblue", 0xff87ceeb);
            AddPredefinedColor("slateblue", 0xff6a5acd);
            AddPredefinedColor("slategray", 0xff708090);
            AddPredefinedColor("snow", 0xfffffafa);
            AddPredefinedColor("springgreen", 0xff00ff7f);
            AddPredefinedColor("steelblue", 0xff4682b4);
            AddPredefinedColor("tan", 0xffd2b48c);
            AddPredefinedColor("teal", 0xff008080);
            AddPredefinedColor("thistle", 0xffd8bfd8);
            AddPredefinedColor("tomato", 0xffff6347);
            // Alpha is 0 here but the RGB bytes are not, so this color is transparent while still
            // carrying nonzero red, green and blue.
            AddPredefinedColor("transparent", 0x00FFFFFF);
            AddPredefinedColor("turquoise", 0xff40e0d0);
            AddPredefinedColor("violet", 0xffee82ee);
            AddPredefinedColor("wheat", 0xfff5deb3);
            AddPredefinedColor("white", 0xffffffff);
            AddPredefinedColor("whitesmoke", 0xfff5f5f5);
            AddPredefinedColor("yellow", 0xffffff00);
            AddPredefinedColor("yellowgreen", 0xff9acd32);

        }
        /// <summary>
        /// Splits a packed 0xAARRGGBB value into four bytes by shifting and truncating to byte; for
        /// example 0xFF808000 gives a=0xFF, r=0x80, g=0x80, b=0x00.
        /// </summary>
        private static void AddPredefinedColor(string colorName, uint argbValue)
        {
            byte a = (byte)(argbValue >> 24);
            byte r = (byte)(argbValue >> 16);
            byte g = (byte)(argbValue >> 8);
            byte b = (byte)argbValue;
            System.Drawing.Color color = System.Drawing.Color.FromArgb(a, r, g, b);
            colorMap.Add(colorName, color);
        }

        /// <summary>
        ///Predefined colors - Using mappings from http://www.w3schools.com/hTmL/html_colornames.asp
        /// <para>Or use hex values such as "#ff00ff" or "#ff00ff00"(inclusive of alpha level)</para>
        /// By default, if argb color in hex cannot be parsed successfully, color will be return black(Opacity:f) 
        /// </summary>
        /// <returns> The color object </returns>
        public static System.Drawing.Color ParseColorString(string color)
        {
            // Null becomes empty before lowercasing, so null input does not throw; lowercasing
            // lets 'Red' match the 'red' key.
            color = (color ?? string.Empty).ToLower();
            if (string.IsNullOrEmpty(color))
            {
                color = "auto";
            }
            // Everything from the first '[' onward is dropped and the rest is trimmed, so 'red
            // [x]' looks up 'red'. This happens after the empty check, so '[x]' alone becomes an
            // empty string, matches nothing and ends up opaque black.
            int prsIndex = color.IndexOf('[');
            if (prsIndex != -1)
            {
                color = color.Substring(0, prsIndex).Trim();
            }
            // Names are tried before any hex parsing, and the leading '#' is stripped only after
            // this check.
            if (colorMap.ContainsKey(color))
            {
                return colorMap[color];
            }
            if (color.StartsWith("#"))
            {
                color = color.Remove(0, 1);
            }
            string aHex = string.Empty;
            string rHex = string.Empty;
            string gHex = string.Empty;
            string bHex = string.Empty;
            // Only lengths 6 (RRGGBB) and 8 (AARRGGBB, alpha first) fill the component strings.
            // Any other length, including three-digit shorthand such as 'f00', leaves all four
            // empty and yields opaque black.
            if (color.Length == 6)
            {
                //rgb
                rHex = color.Substring(0, 2);
                gHex = color.Substring(2, 2);
                bHex = color.Substring(4, 2);
            }
            else if (color.Length == 8)
            {
                //argb
                aHex = color.Substring(0, 2);
                rHex = color.Substring(2, 2);
                gHex = color.Substring(4, 2);
                bHex = color.Substring(6, 2);
            }

            byte a;

            // An empty or non-hex alpha string fails TryParse, so six-digit input and a malformed
            // alpha both get full opacity; 'ff00ff' returns alpha 255, red 255, green 0, blue 255.
            if (!byte.TryParse(aHex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out a))
            {
                a = 255;
            }
            byte r;

            // Unlike alpha, a red, green or blue pair that fails to parse becomes 0; 'zz00ff'
            // gives red 0, green 0, blue 255 at alpha 255.
            if (!byte.TryParse(rHex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out r))
            {
                r = 0;
            }

            byte g;

            if (!byte.TryParse(gHex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out g))
            {
                g = 0;
            }

            byte b;

            if (!byte.TryParse(bHex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out b))
            {
                b = 0;
            }
            // Example: '#80FF0000' lowercases to '80ff0000', has eight digits, and returns alpha
            // 128, red 255, green 0, blue 0.
            return System.Drawing.Color.FromArgb(a, r, g, b);
        }
        /// <summary>
        /// Convert color to "RRGGBB".
        /// </summary>
        public static string GetGuaranteedRGBHexColorString(System.Drawing.Color clr)
        {
            // Any zero-alpha color maps to 000000 whatever its RGB, so 'transparent' gives 000000
            // rather than FFFFFF; the result is always six digits with no alpha.
            if (clr.A == 0)
            {
                //Transparent
                return "000000";
            }
            // X2 prints two uppercase hex digits per channel, so R=255, G=0, B=128 gives 'FF0080'.
            return string.Format("{0:X2}{1:X2}{2:X2}", clr.R, clr.G, clr.B);
        }

        /// <summary>
        /// Convert color to "#RRGGBBAA" for HTML, for transparent color, convert to "transparent".
        /// </summary>
        public static string GetHtmlHexColorString(string clrString)
        {
            // Parsing follows ParseColorString, so names, hex strings, null and malformed input
            // are all accepted here.
            System.Drawing.Color clr = ParseColorString(clrString);
            if (clr.A == 0)
            {
                //Transparent
                return "transparent";
            }
            // Input hex is read alpha-first but written alpha-last: '#80ff0000' parses to alpha
            // 128, red 255 and comes out as '#FF000080'.
            return "#" + GetGuaranteedRGBAHexColorString(clr);
        }

        /// <summary>
        /// Convert clr to navtive css which supports alpha channel for sepecfic browser like firefox,opera and safari
        /// </summary>
        public static string GetGuaranteedRGBAFunctionColorString(string clr)
        {
            System.Drawing.Color color = ColorHelper.ParseColorString(clr);
            // Alpha is scaled from 0–255 to 0–1 and printed with the invariant culture, so the
            // decimal separator is a dot: alpha 128 prints about 0.502 and 255 prints 1. Zero
            // alpha is not special-cased here, so 'transparent' gives rgba(255,255,255,0).
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3})", color.R, color.G, color.B, (color.A / 255.0d));
        }

        /// <summary>
        /// Convert color to "AARRGGBB".
        /// </summary>
        public static string GetGuaranteedARGBHexColorString(System.Drawing.Color clr)
        {
            // Alpha comes first, the same order ParseColorString reads for eight digits; opaque
            // red gives 'FFFF0000'.
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", clr.A, clr.R, clr.G, clr.B);
        }

        /// <summary>
        /// Convert color to "RRGGBBAA".
        /// </summary>
        private static string GetGuaranteedRGBAHexColorString(System.Drawing.Color clr)
        {
            // Alpha comes last, the order GetHtmlHexColorString writes after the '#'.
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", clr.R, clr.G, clr.B, clr.A);
        }

        public static System.Drawing.Brush GetBrushFromColorString(string str)
        {
            // Each call creates a new SolidBrush; the caller owns it and should dispose it.
            return new System.Drawing.SolidBrush(ParseColorString(str));
        }

        /// <summary>
        /// Check if the color is black or white.
        /// </summary>
        public static bool IsBlackOrWhite(System.Drawing.Color color)
        {
            // Check if the R, G and B components is between black and near black(R, G, B < 20) or white and near white(R, G, B > 235)
            return ((color.R < 20 && color.G < 20 && color.B < 20 && color.A != 0) || (color.R > 235 && color.G > 235 && color.B > 235 && color.A != 0));
        }
    }
}
