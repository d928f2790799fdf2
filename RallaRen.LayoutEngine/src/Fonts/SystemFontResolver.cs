/*
 * Resolves a family name and size to FontData: the font's name plus the regular-style cell ascent
 * and em height, read through System.Drawing. GetSystemFont first asks GDI+ directly. If the
 * family GDI+ hands back differs from the requested one, it retries with the name FontUtils finds,
 * or returns null when FontUtils finds none. IsFontInstalled uses the same FontUtils lookup
 * without creating a font.
 */
using System;
using RallaRen.PreviewGeneration.Common;
using System.Drawing;
using System.Drawing.Text;

namespace RallaRen.LayoutEngine.Fonts
{
    [Serializable]
    public class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// Returns true if font is installed
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <returns></returns>
        public bool IsFontInstalled(string fontFamily)
        {
            return !string.IsNullOrEmpty(FontUtils.GetInstalledOrDiskFontName(fontFamily));
        }

        /// <summary>
        /// Method returns font. Method will try to find an alternate if one is not availble on the machine.
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <param name="fontSize"></param>
        /// <returns></returns>
        public FontData GetSystemFont(string fontFamily, float fontSize)
        {
            string resultFamily;

            FontData returnVal = GetFontData(fontFamily, fontSize, out resultFamily);

            // GDI+ substitutes another family for an unknown name instead of failing, so a
            // mismatch signals the request was not met. The comparison is case-sensitive, so
            // "arial" against "Arial" also takes this path, as does a failed first attempt whose
            // family is null.
            if (resultFamily != fontFamily)
            {
                string alternateFont = FontUtils.GetInstalledOrDiskFontName(fontFamily);

                if (string.IsNullOrEmpty(alternateFont))
                {
                    return null;                    
                }
                else
                {
                    // The retry result replaces the first one even when it is null. The resulting
                    // family is not checked again.
                    returnVal = GetFontData(alternateFont, fontSize, out resultFamily);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Retrieve's the font data
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <param name="fontSize"></param>
        /// <param name="resultFontFamily"></param>
        /// <returns></returns>
        private FontData GetFontData(string fontFamily, float fontSize, out string resultFontFamily)
        {
            // The Font is disposed in the finally block. The returned FontData holds only a string
            // and numeric values read before disposal.
            Font font = null;

            try
            {
                font = new Font(fontFamily, fontSize);

                resultFontFamily = font.FontFamily.Name;

                return new FontData()
                {
                    Name = font.Name,
                    CellAscent = font.FontFamily.GetCellAscent(FontStyle.Regular),
                    EmHeight = font.FontFamily.GetEmHeight(FontStyle.Regular),
                };
            }
            catch (Exception ex)
            {
                // Any failure while creating or reading the font is logged, and the caller gets
                // null data with a null family name.
                Logger.Debug(string.Format("Exception caught in GetFontData while retrieving data for font '{0}' of size '{1}'. Returning null. Exception details: {2}.", fontFamily, fontSize, ex));
                resultFontFamily = null;
                return null;
            }
            finally
            {
                if (font != null)
                {
                    font.Dispose();
                }
            }
        }
    }
}
