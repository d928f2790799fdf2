using System.Collections.Generic;
using System.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using Slide = DocumentFormat.OpenXml.Presentation.Slide;

namespace RallaRen
{
    /// <summary>
    /// The fill and stroke read from a shape's properties and its style.
    /// </summary>
    public class ColorParserResult
    {
        public PathFillModeValues FillType = PathFillModeValues.None;
        public Color FillColor;
        public PatternFill PatternFill;
        public List<Color> GradientFillColors = new List<Color>();
        public List<double> GradientOffsets;
        public bool IsStroked;
        public Color StrokeColor;
        public float StrokeWidth;
        public PresetLineDashValues? StrokeDashArray;
        public bool IgnoreShapeStyle;
    }

    /// <summary>
    /// Reads the fill and stroke colours of a drawing element; the host document type picks the parser.
    /// </summary>
    abstract class ColorParser
    {
        protected ISchemeColorHandler m_schemeColorHandler;

        protected ColorParser(ISchemeColorHandler _schemeColorHandler)
        {
            m_schemeColorHandler = _schemeColorHandler;
        }

        public abstract ColorParserResult Parse(OpenXmlElement element, bool ignoreShapeStyle);

        public abstract ColorParserResult Parse(OpenXmlElement element);

        public static ColorParser Create(IHostDocumentContentHandler handler, Slide parentSlide)
        {
            if (handler.DocumentType == HostDocumentContentType.PptX)
                return new PptXColorParser(handler.SchemeColorHandler, parentSlide);
            return new DocXColorParser(handler.SchemeColorHandler);
        }
    }

    /// <summary>
    /// Resolves theme colour names (a:schemeClr) against a theme colour scheme, through a colour map
    /// (p:clrMap bg1="lt1", w:clrSchemeMapping w:bg1="light1" ...) where one is given. With no scheme the default Office theme is used.
    /// </summary>
    public class SchemeColorHandler : ISchemeColorHandler
    {
        private readonly ColorScheme m_colorScheme;

        public SchemeColorHandler() : this(null, null)
        {
        }

        public SchemeColorHandler(ColorScheme colorScheme) : this(colorScheme, null)
        {
        }

        public SchemeColorHandler(ColorScheme colorScheme, OpenXmlElement colorMap)
        {
            m_colorScheme = colorScheme ?? DefaultColorScheme();
            ColorMap = colorMap;
        }

        /// <summary>
        /// The colour map that theme names go through first (a slide's or layout's override may replace it).
        /// </summary>
        public OpenXmlElement ColorMap { get; set; }

        public virtual Color2Type GetColor(SchemeColorValues color)
        {
            string name = new EnumValue<SchemeColorValues>(color).InnerText;
            // A mapped name (bg1, tx1, bg2, tx2...) is looked up in the colour map first; Word's
            // w:clrSchemeMapping names the text colours t1 and t2.
            if (ColorMap != null)
            {
                foreach (OpenXmlAttribute attribute in ColorMap.GetAttributes())
                {
                    if (attribute.LocalName == name || attribute.LocalName == name.Replace("tx", "t"))
                        return GetColor(attribute.Value);
                }
            }
            return GetColor(name);
        }

        /// <summary>
        /// The scheme colour of a theme name (dk1, lt1, accent1... or the mapped names).
        /// </summary>
        protected Color2Type GetColor(string name)
        {
            switch (name)
            {
                case "dk1": case "tx1": case "dark1": return m_colorScheme.Dark1Color;
                case "lt1": case "bg1": case "light1": return m_colorScheme.Light1Color;
                case "dk2": case "tx2": case "dark2": return m_colorScheme.Dark2Color;
                case "lt2": case "bg2": case "light2": return m_colorScheme.Light2Color;
                case "accent1": return m_colorScheme.Accent1Color;
                case "accent2": return m_colorScheme.Accent2Color;
                case "accent3": return m_colorScheme.Accent3Color;
                case "accent4": return m_colorScheme.Accent4Color;
                case "accent5": return m_colorScheme.Accent5Color;
                case "accent6": return m_colorScheme.Accent6Color;
                case "hlink": case "hyperlink": return m_colorScheme.Hyperlink;
                case "folHlink": case "followedHyperlink": return m_colorScheme.FollowedHyperlinkColor;
                default: return null;
            }
        }

        private static ColorScheme DefaultColorScheme()
        {
            return new ColorScheme(
                new Dark1Color(new RgbColorModelHex { Val = "000000" }),
                new Light1Color(new RgbColorModelHex { Val = "FFFFFF" }),
                new Dark2Color(new RgbColorModelHex { Val = "44546A" }),
                new Light2Color(new RgbColorModelHex { Val = "E7E6E6" }),
                new Accent1Color(new RgbColorModelHex { Val = "4472C4" }),
                new Accent2Color(new RgbColorModelHex { Val = "ED7D31" }),
                new Accent3Color(new RgbColorModelHex { Val = "A5A5A5" }),
                new Accent4Color(new RgbColorModelHex { Val = "FFC000" }),
                new Accent5Color(new RgbColorModelHex { Val = "5B9BD5" }),
                new Accent6Color(new RgbColorModelHex { Val = "70AD47" }),
                new Hyperlink(new RgbColorModelHex { Val = "0563C1" }),
                new FollowedHyperlinkColor(new RgbColorModelHex { Val = "954F72" })) { Name = "Office" };
        }
    }

    /// <summary>
    /// Blends a colour with white at the given opacity (0..1), as a transparent fill shows on a white page.
    /// </summary>
    public class ColorBlender
    {
        private readonly Color m_color;
        private readonly double m_opacity;

        public ColorBlender(string color, double opacity)
        {
            m_color = ColorTranslator.FromHtml(color);
            m_opacity = opacity;
        }

        public string GetBlendedColor()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", Blend(m_color.R), Blend(m_color.G), Blend(m_color.B));
        }

        private byte Blend(byte channel)
        {
            return (byte)System.Math.Round(channel * m_opacity + 255 * (1 - m_opacity));
        }
    }

    /// <summary>
    /// Parses chart values written in invariant culture into numbers.
    /// </summary>
    public static class StringToNumberConverter
    {
        public static bool TryConvertToNumber<T>(string value, out T number) where T : struct
        {
            number = default(T);
            double parsed;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return false;
            try
            {
                number = (T)System.Convert.ChangeType(parsed, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (System.OverflowException)
            {
                return false;
            }
        }
    }
}
