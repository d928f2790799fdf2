/*
 * Holds the fixed text pieces used in font names (typography suffixes such as "MT", a dash,
 * "Bold", "Italic", "Oblique" and a plus sign) and a small value type that pairs a base font name
 * with flags marking bold and italic as fixed. The value type is set only through its constructor,
 * so each instance keeps the values it was built with.
 */
using System.Collections.Generic;

namespace RallaRen.DocumentConversion
{
    internal class FontNameTokens
    {
        public static readonly List<string> TypographySuffixes = new List<string>() { "MT", "LT", "EF", "FF" };
        public const string Dash = "-";
        public const char DashChar = '-';
        public const string Bold = "Bold";
        public const string Italic = "Italic";
        public const string Oblique = "Oblique";
        public const string DoubleDash = "--";
        public const string BoldDash = "Bold-";
        public const char PlusChar = '+';
    }

    /// <summary>
    /// Immutable outside its constructor: all three properties have private setters, so a different
    /// name or flag combination needs a new instance.
    /// </summary>
    internal class DerivedFontInfo
    {
        #region Constructors

        public DerivedFontInfo(string baseName, bool isFixedBold, bool isFixedItalic)
        {
            BaseName = baseName;
            IsFixedBold = isFixedBold;
            IsFixedItalic = isFixedItalic;
        }

        #endregion

        #region Properties

        public string BaseName
        {
            get;
            private set;
        }

        public bool IsFixedBold
        {
            get;
            private set;
        }

        public bool IsFixedItalic
        {
            get;
            private set;
        }

        #endregion
    }
}
