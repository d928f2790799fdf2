/*
 * Gives index-based access to a theme part's fill styles, background fill styles and line styles,
 * along with its images and its major and minor fonts. It also holds a scheme-colour handler built
 * from the theme colour scheme and an optional colour map.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    public class PptXThemeResolver
    {
        private ThemePart m_themePart;
        private SchemeColorHandler m_schemeColorHandler;
        private OpenXmlElement m_colorMap;

        public OpenXmlElement ColorMap { get { return m_colorMap; } }
        public SchemeColorHandler SchemeColorHandler { get { return m_schemeColorHandler; } }

        public PptXThemeResolver(ThemePart themePart, OpenXmlElement colorMap)
        {
            m_themePart = themePart;
            m_colorMap = colorMap;
            // With no colour map, the handler is built from the colour scheme alone; otherwise the
            // map is passed as well.
            if (colorMap == null)
            {
                m_schemeColorHandler = new SchemeColorHandler(m_themePart.Theme.ThemeElements.ColorScheme);
            }
            else
            {
                m_schemeColorHandler = new SchemeColorHandler(m_themePart.Theme.ThemeElements.ColorScheme, colorMap);
            }
        }

        // Theme fill style is indexed 1..N (1..999) or 1001..1999
        public OpenXmlElement GetFillStyle(int index)
        {
            OpenXmlElement element = null;
            FormatScheme formatScheme = m_themePart.Theme.ThemeElements.GetFirstChild<FormatScheme>();

            // Example: 1002 picks the second background fill style and 2 picks the second fill
            // style. An index of 1000, 0 or any negative value matches neither branch and returns
            // null.
            if (index > 1000)
            {
                // If index > 1000, then its a background fill style
                index = index - 1000;
                // background fill styles are indexed 1..N
                element = formatScheme.BackgroundFillStyleList.ElementAt(index - 1).Clone() as OpenXmlElement;
            }
            else if ((index > 0) && (index < 1000))
            {
                // Fill styles are indexed 1..N
                element = formatScheme.FillStyleList.ElementAt(index - 1).Clone() as OpenXmlElement;
            }
            // The style is returned as a clone, so callers can change or insert it without
            // altering the theme. An index past the end of either list makes ElementAt throw.
            return element;
        }

        public bool HasThemeBackgroundImage()
        {
            // True when the theme part has at least one image part, whatever that image is used
            // for.
            if (m_themePart.ImageParts.Count() > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The index is a zero-based position among the theme part's image parts, and ElementAt
        /// throws when it is past the end.
        /// </summary>
        public ImagePart GetImage(int index)
        {
            return m_themePart.ImageParts.ElementAt(index);
        }

        public bool HasThemeLineStyle(int index)
        {
            // Each level is null-checked, so a theme lacking a format scheme or line style list
            // reports no style instead of throwing. The index here is zero-based, unlike fill
            // style indexes.
            if (m_themePart != null &&
                m_themePart.Theme != null &&
                m_themePart.Theme.ThemeElements != null &&
                m_themePart.Theme.ThemeElements.FormatScheme != null &&
                m_themePart.Theme.ThemeElements.FormatScheme.LineStyleList != null &&
                m_themePart.Theme.ThemeElements.FormatScheme.LineStyleList.ChildElements.Count > index)
            {
                return true;
            }
            return false;
        }

        public OpenXmlElement GetLineStyle(int index)
        {
            // A negative index returns null. The element returned is the theme's own child, not a
            // clone as with fill styles.
            if (index >= 0 && HasThemeLineStyle(index))
            {
                return m_themePart.Theme.ThemeElements.FormatScheme.LineStyleList.ChildElements[index];
            }
            return null;
        }


        public Boolean HasThemeMajorFont()
        {
            // Unlike the line style checks, the font methods expect the theme to have theme
            // elements and a font scheme.
            return (m_themePart.Theme.ThemeElements.FontScheme.MajorFont != null);
        }

        public Boolean HasThemeMinorFont()
        {
            return (m_themePart.Theme.ThemeElements.FontScheme.MinorFont != null);
        }

        public OpenXmlElement GetThemeMajorFont()
        {
            return m_themePart.Theme.ThemeElements.FontScheme.MajorFont;
        }

        public OpenXmlElement GetThemeMinorFont()
        {

            return m_themePart.Theme.ThemeElements.FontScheme.MinorFont;
        }
    }
}
