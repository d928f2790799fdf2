/*
 * Holds one regular expression, with optional inclusive version bounds and the viewer support it
 * grants, deserialized from an Expression element. The pattern is the element's text, and the
 * bounds and support are attributes.
 */
using System;
using System.Xml.Serialization;
using RallaRen.DocumentPreview.WebControls;

namespace RallaRen.Longitude.BrowserFilter
{
    public class Expression
    {
        public Expression()
        { }
        public Expression(string regExp, int minversion = 0, int maxversion = 0, SupportedViewer support = SupportedViewer.None)
        {
            MinVersion = minversion;
            MaxVersion = maxversion;
            RegExp = regExp;
            Support = support;
        }
        /// <summary>
        /// An absent attribute deserializes to 0, which BrowserChecker treats as no bound.
        /// </summary>
        [XmlAttribute("min-version")]
        public int MinVersion { get; set; }

        [XmlAttribute("max-version")]
        public int MaxVersion { get; set; }

        [XmlAttribute("support")]
        public string SupportString { get; set; }

        [XmlText]
        public string RegExp { get; set; }

        /// <summary>
        /// Derived from SupportString on each read.
        /// </summary>
        [XmlIgnore]
        public SupportedViewer Support
        {
            get
            {
                SupportedViewer data;
                // A null or empty string gives None. Other text is parsed ignoring case, so "html"
                // yields HTML, and any unrecognised name falls back to HTML.
                if (!string.IsNullOrEmpty(SupportString))
                {
                    try
                    {
                        data = (SupportedViewer)Enum.Parse(typeof(SupportedViewer), SupportString, true);
                    }
                    catch
                    {
                        data = SupportedViewer.HTML;
                    }
                }
                else
                {
                    return SupportedViewer.None;
                }
                return data;
            }
            set
            {
                // Stores the enum member's name. An undefined value gives null, which the getter
                // then reads back as None.
                SupportString = Enum.GetName(typeof(SupportedViewer), value);
            }
        }
    }
}
