/*
 * Maps a requested font family name to a family name the system knows, looking first among
 * installed GDI+ families and then among font files in the system fonts folder. The static
 * constructor builds both lookup tables once, on first use of the class. Both tables are keyed by
 * Clean, so lookups ignore dashes, spaces and anything from the first dot on. Installed keys
 * compare case-insensitively, while disk keys, built from file names, compare case-sensitively. A
 * name found in neither table yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Drawing;
using System.Linq;
using System.IO;

namespace RallaRen.LayoutEngine.Fonts
{
    public class FontUtils
    {
        /// <summary>
        /// Cleaned family name → family name as reported by the installed collection, compared
        /// without regard to case.
        /// </summary>
        static Dictionary<string, string> _installedFonts;
        /// <summary>
        /// Cleaned file name → first family name read from that file, using the default
        /// case-sensitive string comparison.
        /// </summary>
        static Dictionary<string, string> _diskFonts;

        static FontUtils()
        {
            _installedFonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _diskFonts = new Dictionary<string, string>();

            using (InstalledFontCollection installedFontsCollection = new InstalledFontCollection())
            {
                foreach (FontFamily font in installedFontsCollection.Families)
                {
                    string installedFontFamilyName = font.Name;
                    // The first of the families that clean to the same key is kept (GDI+ may list
                    // a family once per style).
                    if (!_installedFonts.ContainsKey(Clean(installedFontFamilyName)))
                        _installedFonts.Add(Clean(installedFontFamilyName), installedFontFamilyName);
                }
            }

            DirectoryInfo dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));

            // Each file is loaded into its own private collection, so the family read belongs to
            // that file alone. Files the collection rejects are skipped by the catch below.
            foreach (FileInfo file in dir.GetFiles())
            {
                // This fails for Type1 fonts
                using (PrivateFontCollection privateFonts = new PrivateFontCollection())
                {
                    try
                    {
                        privateFonts.AddFontFile(file.FullName);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    string fontFamily = (privateFonts.Families.Any()) ? privateFonts.Families.FirstOrDefault().Name : string.Empty;
                    if (!string.IsNullOrEmpty(fontFamily))
                    {
                        _diskFonts.Add(Clean(file.Name), fontFamily);
                    }
                }
            }
        }

        /// <summary>
        /// Returns find font name if found (otherwise Empty string)
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <returns></returns>
        public static string GetInstalledOrDiskFontName(string fontFamily)
        {
            // Installed families take precedence. The disk table is consulted only when the
            // installed lookup comes back empty.
            string fullFontName = GetInstalledFontName(fontFamily);

            if (string.IsNullOrEmpty(fullFontName))
            {
                fullFontName = GetDiskFontName(fontFamily);
            }

            return fullFontName;
        }


        /// <summary>
        /// Strips the extension, dashes and spaces from a font name
        /// </summary>
        /// <param name="fontName"></param>
        /// <returns></returns>
        private static string Clean(string fontName)
        {
            // Example: "Segoe UI-Light.ttf" splits to "Segoe UI-Light", the dash becomes a space,
            // and removing spaces gives "SegoeUILight". A null name throws here.
            return fontName.Split('.')[0].Replace('-', ' ').Replace(" ", string.Empty);
        }

        private static string GetInstalledFontName(string fontFamily)
        {
            string fontKey = Clean(fontFamily);
            if (_installedFonts.ContainsKey(fontKey))
            {
                return _installedFonts[fontKey];
            }

            return string.Empty;
        }

        private static string GetDiskFontName(string fontFamily)
        {
            string fontKey = Clean(fontFamily);
            if (_diskFonts.ContainsKey(fontKey))
            {
                return _diskFonts[fontKey];
            }

            return string.Empty;
        }
    }
}
