/*
 * Writes DrawingML colours, fills, fonts and text alignment as XML attributes. The constructor
 * reads the theme's major and minor Latin typefaces once through the parent's content handler.
 * Font references can then be written as real face names. Each colour overload writes one
 * attribute named by the caller's tag. The gradient overload writes the average of its stops; the
 * other colour overloads write the first colour kind present. Null input, or input holding no
 * usable colour, writes nothing.
 */
using System;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using RallaRen.OpenXmlDrawing;
using A = DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    internal class PropertiesTranslator
    {
        private PptXObjectConverter m_parent;
        private PptXContentHandler m_pptxContentHandler;
        /// <summary>
        /// Set from the theme by the constructor; stays null if the theme fonts could not be read.
        /// </summary>
        private string m_majorFontLatinTypeFace;
        private string m_minorFontLatinTypeFace;

        public PropertiesTranslator(PptXObjectConverter _parent)
        {
            // Any failure while reading the theme fonts is swallowed, so the translator is still
            // built, with the typeface fields left null.
            try
            {
                m_pptxContentHandler = _parent.ContentHandler;

                // When the theme has no major font, an empty one stands in. It has no Latin font,
                // so the typeface lookup throws into the catch.
                MajorFont thmMajorFont = new MajorFont();
                if (m_pptxContentHandler.ThemeResolver.HasThemeMajorFont())
                {
                    thmMajorFont = m_pptxContentHandler.ThemeResolver.GetThemeMajorFont() as MajorFont;
                }

                MinorFont thmMinorFont = new MinorFont();
                if (m_pptxContentHandler.ThemeResolver.HasThemeMinorFont())
                {
                    thmMinorFont = m_pptxContentHandler.ThemeResolver.GetThemeMinorFont() as MinorFont;
                }

                // If this throws, the minor typeface is never read, so both typeface fields stay
                // null.
                m_majorFontLatinTypeFace = thmMajorFont.LatinFont.Typeface;
                m_minorFontLatinTypeFace = thmMinorFont.LatinFont.Typeface;
            }
            catch
            {
                // ok ...
            }
            // Assigned after the try block so the parent is set even when the font lookup fails.
            m_parent = _parent;
        }

        /// <summary>
        /// Sums the RGB channels of every gradient stop that resolves to a colour and writes their
        /// average as six lowercase hex digits. Alpha and stop positions play no part.
        /// </summary>
        public void TranslateProperty(ISchemeColorHandler schemeColorHandler, GradientFill gradientFill, XmlWriter xmlWriter, String tag)
        {
            if (gradientFill != null)
            {
                UInt32 red = 0;
                UInt32 green = 0;
                UInt32 blue = 0;
                int index = 0;


                foreach (OpenXmlElement element in gradientFill.GradientStopList)
                {
                    GradientStop gradientStop = element as GradientStop;
                    ARGB? color = null;
                    // These checks are not chained with else. If one stop carries several colour
                    // kinds, the last one checked wins, ending with the system colour.
                    if (gradientStop.HslColor != null)
                    {
                        DrawingHslColor col = new DrawingHslColor(gradientStop.HslColor);
                        color = col.ARGB;
                    }
                    if (gradientStop.PresetColor != null)
                    {
                        DrawingPresetColor col = new DrawingPresetColor(gradientStop.PresetColor);
                        color = col.ARGB;
                    }
                    if (gradientStop.RgbColorModelHex != null)
                    {
                        DrawingRgbColorHex col = new DrawingRgbColorHex(gradientStop.RgbColorModelHex);
                        color = col.ARGB;
                    }
                    if (gradientStop.RgbColorModelPercentage != null)
                    {
                        DrawingRgbColorPercentage col = new DrawingRgbColorPercentage(gradientStop.RgbColorModelPercentage);
                        color = col.ARGB;
                    }
                    if (gradientStop.SchemeColor != null)
                    {
                        DrawingSchemeColor col = new DrawingSchemeColor(gradientStop.SchemeColor, schemeColorHandler);
                        color = col.ARGB;
                    }
                    if (gradientStop.SystemColor != null)
                    {
                        DrawingSystemColor col = new DrawingSystemColor(gradientStop.SystemColor);
                        color = col.ARGB;
                    }
                    // Stops with no recognised colour are left out of both the sums and the count,
                    // so they do not pull the average toward black.
                    if (color.HasValue)
                    {
                        red += color.Value.Red;
                        green += color.Value.Green;
                        blue += color.Value.Blue;
                        index++;
                    }
                }

                // No color found
                if (index == 0)
                {
                    return;
                }

                // Get the average color
                String aggColor = String.Empty;
                // Example: stops with channels (255,0,0) and (0,0,255) sum to 255, 0 and 255 over
                // 2 stops, giving 127, 0 and 127, which is "7f007f". Integer division drops any
                // fraction.
                aggColor += String.Format("{0:x2}", (Byte)(red / index));
                aggColor += String.Format("{0:x2}", (Byte)(green / index));
                aggColor += String.Format("{0:x2}", (Byte)(blue / index));

                xmlWriter.WriteAttributeString(tag, aggColor);
            }
        }

        /// <summary>
        /// Uses the same colour priority as the SolidFill overload, applied to a theme style
        /// reference; only the first colour kind present is written.
        /// </summary>
        public void TranslateProperty(ISchemeColorHandler schemeColorHandler, A.StyleMatrixReferenceType solidFill, XmlWriter xmlWriter, String tag)
        {
                if (solidFill != null)
                {
                    if (solidFill.HslColor != null)
                    {
                        DrawingHslColor hslcolor = new DrawingHslColor(solidFill.HslColor);
                        xmlWriter.WriteAttributeString(tag, hslcolor.RGBColor);
                    }

                    else if (solidFill.PresetColor != null)
                    {
                        // A preset colour is written as its preset value rather than converted to
                        // hex like the other kinds.
                        xmlWriter.WriteAttributeString(tag, solidFill.PresetColor.Val);
                    }

                    else if (solidFill.RgbColorModelHex != null)
                    {
                        DrawingRgbColorHex hex = new DrawingRgbColorHex(solidFill.RgbColorModelHex);
                        xmlWriter.WriteAttributeString(tag, hex.RGBColor);
                    }

                    else if (solidFill.RgbColorModelPercentage != null)
                    {
                        DrawingRgbColorPercentage per = new DrawingRgbColorPercentage(solidFill.RgbColorModelPercentage);
                        xmlWriter.WriteAttributeString(tag, per.RGBColor);
                    }

                    else if (solidFill.SchemeColor != null)
                    {
                        DrawingSchemeColor scm = new DrawingSchemeColor(solidFill.SchemeColor, schemeColorHandler);
                        xmlWriter.WriteAttributeString(tag, scm.RGBColor);
                    }

                    else if (solidFill.SystemColor != null)
                    {
                        DrawingSystemColor sys = new DrawingSystemColor(solidFill.SystemColor);
                        xmlWriter.WriteAttributeString(tag, sys.RGBColor);
                    }
                }

        }
    

        /// <summary>
        /// The else-if order sets the priority: HSL, preset, hex RGB, percentage RGB, scheme
        /// colour, then system colour. Only the first kind present is written, and scheme colours
        /// are resolved through the handler passed in.
        /// </summary>
        public void TranslateProperty(ISchemeColorHandler schemeColorHandler, A.SolidFill solidFill, XmlWriter xmlWriter, String tag)
        {
            if (solidFill != null)
            {
                if (solidFill.HslColor != null)
                {
                    DrawingHslColor hslcolor = new DrawingHslColor(solidFill.HslColor);
                    xmlWriter.WriteAttributeString(tag, hslcolor.RGBColor);
                }
                else if (solidFill.PresetColor != null)
                {
                    xmlWriter.WriteAttributeString(tag, solidFill.PresetColor.Val);
                }
                else if (solidFill.RgbColorModelHex != null)
                {
                    DrawingRgbColorHex hex = new DrawingRgbColorHex(solidFill.RgbColorModelHex);
                    xmlWriter.WriteAttributeString(tag, hex.RGBColor);
                }
                else if (solidFill.RgbColorModelPercentage != null)
                {
                    DrawingRgbColorPercentage per = new DrawingRgbColorPercentage(solidFill.RgbColorModelPercentage);
                    xmlWriter.WriteAttributeString(tag, per.RGBColor);
                }
                else if (solidFill.SchemeColor != null)
                {
                    DrawingSchemeColor scm = new DrawingSchemeColor(solidFill.SchemeColor, schemeColorHandler);
                    xmlWriter.WriteAttributeString(tag, scm.RGBColor);
                }
                else if (solidFill.SystemColor != null)
                {
                    DrawingSystemColor sys = new DrawingSystemColor(solidFill.SystemColor);
                    xmlWriter.WriteAttributeString(tag, sys.RGBColor);
                }
            }
        }
        
        /// <summary>
        /// Same priority and output as the fill overloads, applied to a bare colour element.
        /// </summary>
        public void TranslateProperty(ISchemeColorHandler schemeColorHandler, A.ColorType colorType, XmlWriter xmlWriter, String tag)
        {
            if (colorType != null)
            {
                if (colorType.HslColor != null)
                {
                    DrawingHslColor hslcolor = new DrawingHslColor(colorType.HslColor);
                    xmlWriter.WriteAttributeString(tag, hslcolor.RGBColor);
                }
                else if (colorType.PresetColor != null)
                {
                    xmlWriter.WriteAttributeString(tag, colorType.PresetColor.Val);
                }
                else if (colorType.RgbColorModelHex != null)
                {
                    DrawingRgbColorHex hex = new DrawingRgbColorHex(colorType.RgbColorModelHex);
                    xmlWriter.WriteAttributeString(tag, hex.RGBColor);
                }
                else if (colorType.RgbColorModelPercentage != null)
                {
                    DrawingRgbColorPercentage per = new DrawingRgbColorPercentage(colorType.RgbColorModelPercentage);
                    xmlWriter.WriteAttributeString(tag, per.RGBColor);
                }
                else if (colorType.SchemeColor != null)
                {
                    DrawingSchemeColor scm = new DrawingSchemeColor(colorType.SchemeColor, schemeColorHandler);
                    xmlWriter.WriteAttributeString(tag, scm.RGBColor);
                }
                else if (colorType.SystemColor != null)
                {
                    DrawingSystemColor sys = new DrawingSystemColor(colorType.SystemColor);
                    xmlWriter.WriteAttributeString(tag, sys.RGBColor);
                }
            }
        }
        
        public void TranslateProperty(A.TextFontType font, XmlWriter xmlWriter)
        {
            // The theme placeholders for the major and minor Latin fonts are swapped for the
            // typefaces read in the constructor; any other typeface is written as given.
            if (font != null)
            {
                // Special case for PowerPoint Web app for displaying the theme font
                if (font.Typeface == "+mj-lt")
                {
                    xmlWriter.WriteAttributeString("font", m_majorFontLatinTypeFace);
                }
                else if (font.Typeface == "+mn-lt")
                {
                    xmlWriter.WriteAttributeString("font", m_minorFontLatinTypeFace);
                }
                else
                {
                    xmlWriter.WriteAttributeString("font", font.Typeface);
                }
            }
        }

        public void TranslateProperty(A.FontReference font, XmlWriter xmlWriter)
        {
            // Only the minor and major indexes write a font attribute; any other index writes
            // nothing.
            if (font != null)
            {
                // Special case for PowerPoint Web app for displaying the theme font
                if (font.Index == "minor")
                {
                    xmlWriter.WriteAttributeString("font", m_minorFontLatinTypeFace);
                }
                else if (font.Index == "major")
                {
                    xmlWriter.WriteAttributeString("font", m_majorFontLatinTypeFace);
                }
            }
        }
        
        /// <summary>
        /// Maps left, center and right to lowercase names; a null value gives an empty string.
        /// </summary>
        public static String GetTextAlign(EnumValue<TextAlignmentTypeValues> textAlign)
        {
            if (textAlign == null)
            {
                return String.Empty;
            }
            switch (textAlign.Value)
            {
                case TextAlignmentTypeValues.Left:
                    return "left";

                case TextAlignmentTypeValues.Center:
                    return "center";

                case TextAlignmentTypeValues.Right:
                    return "right";

                default:
                    {
                        // Any other alignment, such as justified, is reported through ErrorHandler
                        // and also gives an empty string, so callers must accept empty output.
                        ErrorHandler.ReportError(new NotSupportedException("Unsupported text alignment option " + textAlign.ToString()));
                        return String.Empty;
                    }
            }
        }
    }
}
