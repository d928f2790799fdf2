/*
 * Inline part for a tab, written as a text element that repeats a pattern string to fill the tab's
 * width. It keeps the tab-stop data, font and metrics given by layout, and Reinitialize lets
 * layout change the width and pattern after the part exists. On writing, the tab's font is
 * resolved through FontResource and added to the resources once per key. The colour and decoration
 * attributes come from the tab or, when it has none to write, from its parent.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class TabLayoutPart : InlineLayoutPart
    {
        private string m_PatternText;
        private float m_PatternTextWidth;
        private TabStopInfo m_TabStopInfo;
        private float m_MaxLength;
        private readonly PreviewGeneration.Common.IFontResolver _fontResolver;

        public TabLayoutPart(SizeF size, InlineMetrics inlineMetrics, string patternText, float patternTextWidth, TabStopInfo tabStopInfo, float maxLength,
            LayoutPartContainer container, LayoutFont font, SizeF spaceSize, TextMetrics textMetricsPolicy, XmlObject generatingObject, PreviewGeneration.Common.IFontResolver fontResolver)
            : base(inlineMetrics, size, container)
        {
            m_PatternText = patternText;
            m_PatternTextWidth = patternTextWidth;
            m_TabStopInfo = tabStopInfo;
            m_MaxLength = maxLength;
            Font = font;
            SpaceSize = spaceSize;
            TextMetricsPolicy = textMetricsPolicy;
            GeneratingObject = generatingObject;
            _fontResolver = fontResolver;
        }

        /// <summary>
        /// Only the width, pattern and tab-stop data change; the height, metrics and position are
        /// kept.
        /// </summary>
        public void Reinitialize(float width, string pattern, float patternWidth, TabStopInfo tabStopInfo, float maxLength)
        {
            Size.Width = width;
            m_PatternText = pattern;
            m_PatternTextWidth = patternWidth;
            m_TabStopInfo = tabStopInfo;
            m_MaxLength = maxLength;
        }

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            // Get tab object
            var tab = (Tab) GeneratingObject;

            // Write text
            pen.WriteStartElement("text");
            // Preserve spaces
            pen.WriteAttributeString("xml", "space", string.Empty, "preserve");

            // Font specific
            var lfData = LayoutFontData.CreateFrom(tab);
            // The size defaults to LayoutInfo.DefaultFontSize and is replaced by the tab's
            // font-size parsed with the invariant culture; lfData's own size is not used here.
            var fontSize = LayoutInfo.DefaultFontSize;
            var strFontSize = tab.GetProperty("font-size", true);
            if (strFontSize != string.Empty)
            {
                fontSize = (float) System.Convert.ToDouble(strFontSize, CultureInfo.InvariantCulture);
            }

            var fr = new FontResource(lfData.FontFamily, lfData.IsBold, lfData.IsItalic, _fontResolver);
            // With no resources a local collection is made, so the font is added to one the caller
            // never sees.
            if (res == null)
            {
                res = new Resources();
            }
            // The font is added only when no FontResource with a matching key is already present,
            // so each key is registered once.
            if (res.Children.Find(p => IsOfType(p, typeof (FontResource)) && MatchFontResourceKey(fr, p)) == null)
            {
                res.AddChild(fr);
            }
            pen.WriteAttributeString("font", fr.Key);
            pen.WriteAttributeString("transform", string.Format(CultureInfo.InvariantCulture, "1, 0, 0, 1, {0}, {1}", Position.X, Position.Y));
            // The size is scaled by the resolved font's adjust, so 10 with adjust 1.1 writes 11.
            pen.WriteAttributeString("font-size", (fontSize*fr.SizeAdjust).ToString(CultureInfo.InvariantCulture));
            var parent = tab.Parent;

            // When WriteProperty reports that the tab wrote nothing for a property, the parent's
            // value is written instead. The same fallback applies to background, underline and
            // strike.
            if (!tab.Properties.WriteProperty("color", pen))
            {
                parent.Properties.WriteProperty("color", pen);
            }
            if (!tab.Properties.WriteProperty("background", pen))
            {
                parent.Properties.WriteProperty("background", pen);
            }
            if (!tab.Properties.WriteProperty("underline", pen))
            {
                parent.Properties.WriteProperty("underline", pen);
            }
            if (!tab.Properties.WriteProperty("strike", pen))
            {
                parent.Properties.WriteProperty("strike", pen);
            }

            // Mark a tab that belongs to a list bullet
            if (parent.GetType().Equals(typeof (Bullet)))
            {
                // The property is set on the tab itself before it is written, so it stays set
                // after this call.
                tab.Properties.GetProperties["list-bullet"] = "true";
                tab.Properties.WriteProperty("list-bullet", pen);
            }

            // An index of -1 leaves the bidi-index attribute out.
            if (m_bidiIndex != -1)
                pen.WriteAttributeString("bidi-index", m_bidiIndex.ToString());

            // The pattern is repeated a whole number of times and the remainder is dropped. For
            // example, a width of 50 with a pattern width of 12 and ScaleX 1 gives 4 copies. A
            // zero or negative pattern width gives no copies.
            var lengthCount = m_PatternTextWidth > 0 ? (int) System.Math.Floor(Size.Width/m_PatternTextWidth/fr.ScaleX) : 0;
            var sb = new StringBuilder();
            // A negative count writes no copies.
            for (var i = 0; i < lengthCount; i++)
                sb.Append(m_PatternText);

            string data = sb.ToString();
            pen.WriteString(data);

            pen.WriteEndElement();
        }

        public TabStopInfo TabStopInfo
        {
            get
            {
                return m_TabStopInfo;
            }
        }
        public float MaxLength
        {
            get
            {
                return m_MaxLength;
            }
        }
        public LayoutFont Font { get; private set; }
        public SizeF SpaceSize { get; set; }
        public TextMetrics TextMetricsPolicy { get; set; }
    }
}
