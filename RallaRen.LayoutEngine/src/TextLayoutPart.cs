/*
 * Writes one laid-out piece of text as an XML "text" element. It resolves the font and registers
 * it in the resource list, and adds a link reference if the text belongs to a hyperlink. It then
 * writes the position transform, the scaled font size, inline styling that falls back to the
 * parent's values, and markers for bullets, bidi order and page fields. Subscript and superscript
 * text is shifted and scaled here as well.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Security.Principal;
using System.Xml;
using RallaRen.DocumentConversion;
namespace RallaRen.LayoutEngine
{
    internal class TextLayoutPart : InlineLayoutPart
    {
        string m_text;
        string m_FontName = string.Empty;

        /// <summary>
        /// Same as the main constructor but without a container.
        /// </summary>
        public TextLayoutPart(string text, SizeF size, InlineMetrics inlineMetrics, bool isPreRendered = false)
            : this(text, size, inlineMetrics, null, isPreRendered)
        {
        }

        public TextLayoutPart(string text, SizeF size, InlineMetrics inlineMetrics, LayoutPartContainer container, bool isPreRendered = false)
              : base(inlineMetrics, size, container)
        {
            m_text = text;
            IsPreRendered = isPreRendered;
        }

        public bool IsPreRendered
        {
            get; 
            private set; 
        }

        public LayoutFont Font { get; set; }
        public SizeF SpaceSize { get; set; }

        public TextMetrics TextMetricsPolicy { get; set; }
        public bool IsWhitespace { get; set; }

        const string EXTERNAL_DESTINATION = "external-destination";
        const string INTERNAL_DESTINATION = "internal-destination";
        const string IS_ABSOLUTE_URI = "is-absolute-uri";

        /// <summary>
        /// Assumes the generating object is a Text; any other type makes the cast throw.
        /// </summary>
        public override void WriteXml(XmlWriter pen, Resources res)
        {
            var obj = (Text)GeneratingObject;
            pen.WriteStartElement("text");
            pen.WriteAttributeString("xml", "space", "", "preserve");

            bool isBold = obj.GetProperty("font-weight", true) == "bold";
            bool isItalic = obj.GetProperty("font-style", true) == "italic";
            string name = obj.GetProperty("font", true);

            // A font name set on this part overrides the one from the text's properties.
            if (!string.IsNullOrEmpty(m_FontName))
            {
                name = m_FontName;
            }
            
            // A missing font size uses the layout default; a present one is parsed in the
            // invariant culture, so "10.5" always means ten and a half.
            float fontSize = LayoutInfo.DefaultFontSize;
            string strFontSize = obj.GetProperty("font-size", true);
            if (strFontSize != String.Empty)
            {
                fontSize = (float)Convert.ToDouble(strFontSize, CultureInfo.InvariantCulture);
            }
            var fr = new FontResource(name, isBold, isItalic, SettingsScope.Manager.GlobalSettings.FontResolver);

            // With no resource list passed in, the font is added to a new local list that the
            // caller does not receive.
            if (res == null)
            {
                res = new Resources();
            }            
            
            /**
             * Add font to resource list if it doesn't already exist.
             * */
            if (res.Children.Find(p => IsOfType(p, typeof(FontResource)) && MatchFontResourceKey(fr, p)) == null)
            {
                res.AddChild(fr);
            }
            
            pen.WriteAttributeString("font", fr.Key);

            var capitalValue = obj.GetProperty("capital", true);
            if (!string.IsNullOrEmpty(capitalValue))
            {
                pen.WriteAttributeString("capital",capitalValue);
            }
            /**
             * Check whether this item is part of a hyperlink.
             * */
            var hr = res.Children.Find(p => IsOfType(p, typeof(HyperlinkResource)) && MatchHyperlinkReference(obj, p));
            if (hr != null)
            {
                pen.WriteAttributeString("href", ((hr as HyperlinkResource).Properties.GetProperty("key")));
            }

            // Any non-baseline alignment also writes the parent's vertAlign value.
            if (obj.VerticalAlignment != RallaRen.LayoutEngine.Text.VerticalAlignmentValue.Baseline)
            {
                obj.Parent.Properties.WriteProperty("vertAlign", pen);

                if (obj.VerticalAlignment == RallaRen.LayoutEngine.Text.VerticalAlignmentValue.Subscript)
                {
                    // Subscript moves the text down by 40 percent of its line metrics. Example:
                    // ascent 8 and descent 2 give a shift of 10 × 0.4 = 4; a 10-point size then
                    // becomes 6.
                    Position.Y += (InlineMetrics.Ascent + InlineMetrics.Descent) * (1 - RallaRen.LayoutEngine.Text.SubscriptSuperscriptFontScaleFactor);
                    
                }

                fontSize *= RallaRen.LayoutEngine.Text.SubscriptSuperscriptFontScaleFactor;
            }

            // An identity matrix with a translation that places the text at its layout position.
            pen.WriteAttributeString("transform",
               string.Format(CultureInfo.InvariantCulture, "1, 0, 0, 1, {0}, {1}", Position.X, Position.Y));             

            // The written size is scaled by the font resource's SizeAdjust factor.
            pen.WriteAttributeString("font-size", (fontSize / 1 * fr.SizeAdjust).ToString(CultureInfo.InvariantCulture));
            var parent = obj.Parent;
            // Each of these four styles comes from the text's own properties first and from its
            // parent only when the text lacks it.
            if (!obj.Properties.WriteProperty("color", pen))
            {
                parent.Properties.WriteProperty("color", pen);
            }
            if (!obj.Properties.WriteProperty("background", pen))
            {
                parent.Properties.WriteProperty("background", pen);
            }
            if (!obj.Properties.WriteProperty("underline", pen))
            {
                parent.Properties.WriteProperty("underline", pen);
            }
            if (!obj.Properties.WriteProperty("strike", pen))
            {
                parent.Properties.WriteProperty("strike", pen);
            }
            // Text directly inside a Bullet is marked as a list bullet, and the mark is stored in
            // its properties as well.
            if (parent.GetType().Equals(typeof(Bullet)))
            {
                obj.Properties.GetProperties["list-bullet"] = "true";
                obj.Properties.WriteProperty("list-bullet", pen);
            }
            if (m_bidiIndex != -1)
            {
                pen.WriteAttributeString(
                    ("bidi-index"),
                    (m_bidiIndex.ToString()));
            }
            /**
             * Check if the text is a field.
             */
            var field = obj.Properties.GetProperty("field");
            // Page number fields are written as "?" with a field attribute naming which number
            // belongs there.
            if (field == "PAGE" || field == "NUMPAGES")
            {
                m_text = "?";
                pen.WriteAttributeString("field", field);
            }

            var letterSpacing = obj.GetProperty("letter-spacing", true);
            
            if (!string.IsNullOrEmpty(letterSpacing))
            {
                pen.WriteAttributeString("letter-spacing", letterSpacing);
            }

            pen.WriteString(m_text);

            pen.WriteEndElement();
        }
        /// <summary>
        /// An external destination takes priority when both kinds are present; with neither,
        /// nothing is written.
        /// </summary>
        void WriteHyperlinkAttributes(XmlWriter pen, Text obj)
        {
            string externalDestination = obj.GetProperty(EXTERNAL_DESTINATION, false);
            string internalDestination = obj.GetProperty(INTERNAL_DESTINATION, false);

            bool isExternalLink = !string.IsNullOrEmpty(externalDestination);
            bool isInternalLink = !string.IsNullOrEmpty(internalDestination);

            if (isExternalLink || isInternalLink)
            {
                if (isExternalLink)
                {
                    WriteExternalHyperlink(pen, obj, externalDestination);
                }
                else
                {
                    WriteInternalHyperlink(pen, internalDestination);
                }
            }
        }

        private void WriteInternalHyperlink(XmlWriter pen, string internalDestination)
        {
            string destinationToUse = internalDestination;

            /**
             * If goto page is used, we inject the page number to destination,
             * so that it will be easier to go to the page.
             * */
            if (internalDestination.Contains("gotopage") &&
                internalDestination.Contains("bookmark"))
            {
                destinationToUse = "gotopage=" + CurrentPageNumber.ToString()
                    + ";bookmark=" + internalDestination;
            }

            pen.WriteAttributeString(INTERNAL_DESTINATION, destinationToUse);
        }

        private void WriteExternalHyperlink(XmlWriter pen, Text obj, string externalDestination)
        {
            // Only the exact value "true" marks the link as absolute; any other or missing value
            // writes "false".
            int isAbsoluteUri = (obj.GetProperty(IS_ABSOLUTE_URI, false) == "true") ? 1 : 0;
            pen.WriteAttributeString(EXTERNAL_DESTINATION, externalDestination);

            if (isAbsoluteUri != 0)
            {
                pen.WriteAttributeString(IS_ABSOLUTE_URI, "true");
            }
            else
            {
                pen.WriteAttributeString(IS_ABSOLUTE_URI, "false");
            }
        }
       
      
        public string FontName
        {
            get { return m_FontName; }
            set { m_FontName = value; }
        }

        public string Text { get { return m_text; } set { m_text = value; } }
    }
}
