/*
 * Turns color strings into SolidColorBrush objects. A static constructor fills a lowercase
 * name-to-Color table once, decoding each packed 0xAARRGGBB constant through AddPredefinedColor.
 * GetBrushFromColorString lowercases its input and strips any bracketed suffix. It then tries the
 * table first, and otherwise reads the text as six or eight hex digits with an optional leading
 * '#'. Text that fits neither form is not rejected: unreadable channels fall back to 0 and alpha
 * falls back to opaque.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using System.Globalization;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// This helper class provide color conversion utilities.
    /// </summary>
    internal static class ColorHelper
    {
        /// <summary>
        /// Lookup table keyed by lowercase color name, filled only by the static constructor and
        /// afterwards only read. The default Dictionary comparer is case-sensitive, so
        /// GetBrushFromColorString must lowercase its input before probing the table.
        /// </summary>
        private static Dictionary<string, Color> colorMap;

        /// <summary>
        /// Static constructor for ColorHelper. Creates color lookup table of predefined colors.
        /// </summary>
        static ColorHelper()
        {
            // The capacity of 100 is only an initial size; the entries below outnumber it and the
            // Dictionary grows to fit them. Every name must be unique, because a repeated key
            // makes Dictionary.Add throw inside the static constructor, and the whole class
            // becomes unusable.
            colorMap = new Dictionary<string, Color>( 100 );

            // 'auto' is the fallback for null or empty input and maps to opaque black, the same
            // value as 'black'. Names may share a value; only the keys must differ.
            AddPredefinedColor( "auto",			            0xFF000000 );
            // 'none' is fully transparent (alpha 0) over black channels, while 'transparent'
            // further down is alpha 0 over white channels. Both draw nothing, but their RGB
            // components differ if read back.
            AddPredefinedColor( "none",			            0x00000000 );
            // 'darkyellow' has the same value as 'olive'. After these three leading names the
            // entries run alphabetically, which helps when searching the list but has no effect on
            // lookups.
            AddPredefinedColor( "darkyellow",	            0xFF808000 );
            AddPredefinedColor( "aliceblue",	            0xFFF0F8FF );
            AddPredefinedColor( "antiquewhite",	            0xFFFAEBD7 );
            AddPredefinedColor( "aqua",			            0xFF00FFFF );
            AddPredefinedColor( "aquamarine",	            0xFF7FFFD4 );
            AddPredefinedColor( "azure",		            0xFFF0FFFF );
            AddPredefinedColor( "beige",		            0xFFF5F5DC );
            AddPredefinedColor( "bisque",		            0xFFFFE4C4 );
            AddPredefinedColor( "black",		            0xFF000000 );
            AddPredefinedColor( "blanchedalmond",           0xFFFFEBCD );
            AddPredefinedColor( "blue",			            0xFF0000FF );
            AddPredefinedColor( "blueviolet",	            0xFF8A2BE2 );
            AddPredefinedColor( "brown",		            0xFFA52A2A );
            AddPredefinedColor( "burlywood",	            0xFFDEB887 );
            AddPredefinedColor( "cadetblue",	            0xFF5F9EA0 );
            AddPredefinedColor( "chartreuse",	            0xFF7FFF00 );
            AddPredefinedColor( "chocolate",	            0xFFD2691E );
            AddPredefinedColor( "coral",		            0xFFFF7F50 );
            AddPredefinedColor( "cornflowerblue",           0xFF6495ED );
            AddPredefinedColor( "cornsilk",		            0xFFFFF8DC );
            AddPredefinedColor( "crimson",		            0xFFDC143C );
            AddPredefinedColor( "cyan",			            0xFF00FFFF );
            AddPredefinedColor( "darkblue",		            0xFF00008B );
            AddPredefinedColor( "darkcyan",		            0xFF008B8B );
            AddPredefinedColor( "darkgoldenrod",            0xFFB8860B );
            AddPredefinedColor( "darkgray",		            0xFFA9A9A9 );
            AddPredefinedColor( "darkgreen",	            0xFF006400 );
            AddPredefinedColor( "darkkhaki",	            0xFFBDB76B );
            AddPredefinedColor( "darkmagenta",	            0xFF8B008B );
            AddPredefinedColor( "darkolivegreen",           0xFF556B2F );
            AddPredefinedColor( "darkorange",	            0xFFFF8C00 );
            AddPredefinedColor( "darkorchid",	            0xFF9932CC );
            AddPredefinedColor( "darkred",		            0xFF8B0000 );
            AddPredefinedColor( "darksalmon",	            0xFFE9967A );
            AddPredefinedColor( "darkseagreen",	            0xFF8FBC8B );
            AddPredefinedColor( "darkslateblue",            0xFF483D8B );
            AddPredefinedColor( "darkslategray",            0xFF2F4F4F );
            AddPredefinedColor( "darkturquoise",            0xFF00CED1 );
            AddPredefinedColor( "darkviolet",	            0xFF9400D3 );
            AddPredefinedColor( "deeppink",		            0xFFFF1493 );
            AddPredefinedColor( "deepskyblue",	            0xFF00BFFF );
            AddPredefinedColor( "dimgray",		            0xFF696969 );
            AddPredefinedColor( "dodgerblue",	            0xFF1E90FF );
            AddPredefinedColor( "firebrick",	            0xFFB22222 );
            AddPredefinedColor( "floralwhite",	            0xFFFFFAF0 );
            AddPredefinedColor( "forestgreen",	            0xFF228B22 );
            AddPredefinedColor( "fuchsia",		            0xFFFF00FF );
            AddPredefinedColor( "gainsboro",	            0xFFDCDCDC );
            AddPredefinedColor( "ghostwhite",	            0xFFF8F8FF );
            AddPredefinedColor( "gold",			            0xFFFFD700 );
            AddPredefinedColor( "goldenrod",	            0xFFDAA520 );
            AddPredefinedColor( "gray",			            0xFF808080 );
            AddPredefinedColor( "green",		            0xFF008000 );
            AddPredefinedColor( "greenyellow",	            0xFFADFF2F );
            AddPredefinedColor( "honeydew",		            0xFFF0FFF0 );
            AddPredefinedColor( "hotpink",		            0xFFFF69B4 );
            AddPredefinedColor( "indianred",	            0xFFCD5C5C );
            AddPredefinedColor( "indigo",		            0xFF4B0082 );
            AddPredefinedColor( "ivory",		            0xFFFFFFF0 );
            AddPredefinedColor( "khaki",		            0xFFF0E68C );
            AddPredefinedColor( "lavender",		            0xFFE6E6FA );
            AddPredefinedColor( "lavenderblush",            0xFFFFF0F5 );
            AddPredefinedColor( "lawngreen",	            0xFF7CFC00 );
            AddPredefinedColor( "lemonchiffon",	            0xFFFFFACD );
            AddPredefinedColor( "lightblue",	            0xFFADD8E6 );
            AddPredefinedColor( "lightcoral",	            0xFFF08080 );
            AddPredefinedColor( "lightcyan",	            0xFFE0FFFF );
            AddPredefinedColor( "lightgoldenrodyellow",     0xFFFAFAD2 );
            AddPredefinedColor( "lightgray",	            0xFFD3D3D3 );
            AddPredefinedColor( "lightgreen",	            0xFF90EE90 );
            AddPredefinedColor( "lightpink",	            0xFFFFB6C1 );
            AddPredefinedColor( "lightsalmon",	            0xFFFFA07A );
            AddPredefinedColor( "lightseagreen",            0xFF20B2AA );
            AddPredefinedColor( "lightskyblue",	            0xFF87CEFA );
            AddPredefinedColor( "lightslategray",           0xFF778899 );
            AddPredefinedColor( "lightsteelblue",           0xFFB0C4DE );
            AddPredefinedColor( "lightyellow",	            0xFFFFFFE0 );
            AddPredefinedColor( "lime",			            0xFF00FF00 );
            AddPredefinedColor( "limegreen",	            0xFF32CD32 );
            AddPredefinedColor( "linen",		            0xFFFAF0E6 );
            AddPredefinedColor( "magenta",		            0xFFFF00FF );
            AddPredefinedColor( "maroon",		            0xFF800000 );
            AddPredefinedColor( "mediumaquamarine",         0xFF66CDAA );
            AddPredefinedColor( "mediumblue",	            0xFF0000CD );
            AddPredefinedColor( "mediumorchid",	            0xFFBA55D3 );
            AddPredefinedColor( "mediumpurple",	            0xFF9370DB );
            AddPredefinedColor( "mediumseagreen",           0xFF3CB371 );
            AddPredefinedColor( "mediumslateblue",          0xFF7B68EE );
            AddPredefinedColor( "mediumspringgreen",        0xFF00FA9A );
            AddPredefinedColor( "mediumturquoise",	        0xFF48D1CC );
            AddPredefinedColor( "mediumvioletred",	        0xFFC71585 );
            AddPredefinedColor( "midnightblue",	            0xFF191970 );
            AddPredefinedColor( "mintcream",	            0xFFF5FFFA );
            AddPredefinedColor( "mistyrose",	            0xFFFFE4E1 );
            AddPredefinedColor( "moccasin",		            0xFFFFE4B5 );
            AddPredefinedColor( "navajowhite",	            0xFFFFDEAD );
            AddPredefinedColor( "navy",			            0xFF000080 );
            AddPredefinedColor( "oldlace",		            0xFFFDF5E6 );
            AddPredefinedColor( "olive",		            0xFF808000 );
            AddPredefinedColor( "olivedrab",	            0xFF6B8E23 );
            AddPredefinedColor( "orange",		            0xFFFFA500 );
            AddPredefinedColor( "orangered",	            0xFFFF4500 );
            AddPredefinedColor( "orchid",		            0xFFDA70D6 );
            AddPredefinedColor( "palegoldenrod",            0xFFEEE8AA );
            AddPredefinedColor( "palegreen",	            0xFF98FB98 );
            AddPredefinedColor( "paleturquoise",            0xFFAFEEEE );
            AddPredefinedColor( "palevioletred",            0xFFDB7093 );
            AddPredefinedColor( "papayawhip",	            0xFFFFEFD5 );
            AddPredefinedColor( "peachpuff",	            0xFFFFDAB9 );
            AddPredefinedColor( "peru",			            0xFFCD853F );
            AddPredefinedColor( "pink",			            0xFFFFC0CB );
            AddPredefinedColor( "plum",			            0xFFDDA0DD );
            AddPredefinedColor( "powderblue",	            0xFFB0E0E6 );
            AddPredefinedColor( "purple",		            0xFF800080 );
            AddPredefinedColor( "red",			            0xFFFF0000 );
            AddPredefinedColor( "rosybrown",	            0xFFBC8F8F );
            AddPredefinedColor( "royalblue",	            0xFF4169E1 );
            AddPredefinedColor( "saddlebrown",	            0xFF8B4513 );
            AddPredefinedColor( "salmon",		            0xFFFA8072 );
            AddPredefinedColor( "sandybrown",	            0xFFF4A460 );
            AddPredefinedColor( "seagreen",		            0xFF2E8B57 );
            AddPredefinedColor( "seashell",		            0xFFFFF5EE );
            AddPredefinedColor( "sienna",		            0xFFA0522D );
            AddPredefinedColor( "silver",		            0xFFC0C0C0 );
            AddPredefinedColor( "skyblue",		            0xFF87CEEB );
            AddPredefinedColor( "slateblue",	            0xFF6A5ACD );
            AddPredefinedColor( "slategray",	            0xFF708090 );
            AddPredefinedColor( "snow",			            0xFFFFFAFA );
            AddPredefinedColor( "springgreen",	            0xFF00FF7F );
            AddPredefinedColor( "steelblue",	            0xFF4682B4 );
            AddPredefinedColor( "tan",			            0xFFD2B48C );
            AddPredefinedColor( "teal",			            0xFF008080 );
            AddPredefinedColor( "thistle",		            0xFFD8BFD8 );
            AddPredefinedColor( "tomato",		            0xFFFF6347 );
            // 'transparent' keeps white channels at alpha 0, so it draws nothing; compare 'none'
            // at the top of the table.
            AddPredefinedColor( "transparent",	            0x00FFFFFF );
            AddPredefinedColor( "turquoise",	            0xFF40E0D0 );
            AddPredefinedColor( "violet",		            0xFFEE82EE );
            AddPredefinedColor( "wheat",		            0xFFF5DEB3 );
            AddPredefinedColor( "white",		            0xFFFFFFFF );
            AddPredefinedColor( "whitesmoke",	            0xFFF5F5F5 );
            AddPredefinedColor( "yellow",		            0xFFFFFF00 );
            AddPredefinedColor( "yellowgreen",	            0xFF9ACD32 );
        }

        /// <summary>
        /// Splits a packed 0xAARRGGBB constant into its four bytes and stores the resulting Color
        /// under colorName. It is called only from the static constructor, so it adds entries
        /// rather than overwriting them.
        /// </summary>
        private static void AddPredefinedColor( string colorName, uint argbValue )
        {
            // Each shift moves one channel into the low byte, and the byte cast drops everything
            // above it. For 0xFF7FFFD4 (aquamarine) this gives alpha 0xFF, red 0x7F, green 0xFF
            // and blue 0xD4.
            byte alpha = (byte)(argbValue >> 24);
            byte red = (byte)(argbValue >> 16);
            byte green = (byte)(argbValue >> 8);
            byte blue = (byte)(argbValue);

            Color color = Color.FromArgb( alpha, red, green, blue );
            // Add is used rather than the indexer, so a duplicated name raises an exception during
            // type initialization instead of quietly replacing an earlier color.
            colorMap.Add( colorName, color );
        }

        /// <summary>
        /// This method returns a brush for the given color. The input string can be a hex value (with or
        /// without alpha) or a predefined color name.
        /// </summary>
        public static SolidColorBrush GetBrushFromColorString(string color)
        {
            // Lowercasing lets 'Red', 'RED' and 'red' all hit the lowercase table keys, and it
            // makes hex digits uniform. Null is skipped here so the next check can replace it.
            if (color != null)
                color = color.ToLower();

            // Null and empty both become 'auto', which maps to opaque black, so the rest of the
            // method works on a non-null string. Whitespace-only text is not caught here; it falls
            // through to the hex path and ends up opaque black.
            if (String.IsNullOrEmpty( color ))
                color = "auto";

            // Different systems uses different formats for color information. PowerPoint uses
            // FFFFFF[-65000] whereas XAML uses #AARRGGBB. Therefore, just remove the excess
            // information in PowerPoint colors. 
            int bracketLocation = color.IndexOf( '[' );

            // Keeps only the text before the first '[' and trims it, so 'FF0000[-65000]' becomes
            // 'ff0000' and then parses as opaque red. Trimming happens only in this branch; other
            // input keeps any surrounding spaces, which stops it from matching a table name.
            if (bracketLocation != -1)
                color = color.Substring( 0, bracketLocation ).Trim();

            // Names are tried before hex, so any text found in the table always resolves as that
            // name. The lookup runs before the '#' is removed, so '#red' is not treated as a name
            // and goes on to hex parsing. A new brush is created on each call.
            if (colorMap.ContainsKey( color ))
                return new SolidColorBrush( colorMap[color] );

            // No match in the colorMap, lets attempt to parse the given color as hex.
            if (color.StartsWith( "#" ))
                color = color.Remove( 0, 1 );

            // All four channel strings start empty, and only a length of exactly 6 or 8 fills
            // them. An empty string fails Byte.TryParse, so other lengths, such as 'fff' or a bare
            // '#', leave every channel at its default and give opaque black.
            string hexAlpha = String.Empty;
            string hexRed = String.Empty;
            string hexGreen = String.Empty;
            string hexBlue = String.Empty;

            // Six digits are RRGGBB with no alpha: 'ff8000' gives red 255, green 128 and blue 0,
            // and alpha then defaults to opaque.
            if (color.Length == 6)
            {
                hexRed = color.Substring( 0, 2 );
                hexGreen = color.Substring( 2, 2 );
                hexBlue = color.Substring( 4, 2 );
            }
            else if (color.Length == 8)
            {
                // Eight digits are AARRGGBB, the XAML #AARRGGBB order: '80ff0000' gives alpha 0x80
                // (128) over pure red.
                hexAlpha = color.Substring( 0, 2 );
                hexRed = color.Substring( 2, 2 );
                hexGreen = color.Substring( 4, 2 );
                hexBlue = color.Substring( 6, 2 );
            }

            byte alpha;
            // Each channel is parsed on its own, so a pair that is not valid hex, such as 'zz',
            // fails only that channel. A missing or unreadable alpha becomes 0xFF rather than 0,
            // which makes six-digit colors opaque.
            if (!Byte.TryParse( hexAlpha, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out alpha ))
                alpha = 0xFF; // Opaque is the default alpha value.

            byte red;
            // An unreadable red pair becomes 0, so '#zz8000' still yields an opaque color with red
            // 0, green 0x80 and blue 0.
            if (!Byte.TryParse( hexRed, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out red ))
                red = 0; // Goes to black.

            byte green;
            // Green falls back to 0 on its own, leaving the red and blue pairs as parsed.
            if (!Byte.TryParse( hexGreen, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out green ))
                green = 0; // Goes to black.

            byte blue;
            // Blue falls back to 0 on its own, leaving the red and green pairs as parsed.
            if (!Byte.TryParse( hexBlue, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out blue ))
                blue = 0; // Goes to black.

            // Finally, lets create a brush and return it back
            return new SolidColorBrush( Color.FromArgb( alpha, red, green, blue ) );
        }
    }
}
