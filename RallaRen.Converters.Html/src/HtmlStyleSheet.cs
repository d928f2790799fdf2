using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace RallaRen
{
    /// <summary>
    /// the wrapper class properties shared by the html nodes
    /// </summary>
    internal class HtmlStyleSheet
    {
        /// <summary>
        /// the style sheet of the html page
        /// </summary>
        private CSSDocument m_styles;

        /// <summary>
        /// gets or sets the css document
        /// </summary>
        public CSSDocument CssDocument { get { return m_styles; } set { m_styles = value; } }

        public HtmlStyleSheet(CSSDocument styleSheet)
        {
            this.m_styles = styleSheet;
        }

        /// <summary>
        /// extract the css rules from the css stylesheet for the html nodes
        /// </summary>
        /// <param name="StyleClass">the css class to look for</param>
        /// <param name="tag">the css id to look for</param>
        public void ExtractProperties(string StyleClass, string tag)
        {
        }

        /// <summary>
        /// parse the style set in inline css settings
        /// </summary>
        /// <param name="styleText">the css inline rules</param>
        /// <returns>the properties parsed from the inline style</returns>
        public static Dictionary<String, String> ParseInlineStyle(string styleText)
        {
            // Always returns a dictionary, and it is empty for null or empty text.
            Dictionary<String, String> styles = new Dictionary<String, String>();
            if (string.IsNullOrEmpty(styleText))
            {
                return styles;
            }
            try
            {
                // The declarations are wrapped in a dummy rule so that the style sheet parser can
                // read them; HTML entities are decoded first, so that text such as &quot; inside
                // the style is read as a quotation mark.
                ParseResult result = new CSSParser().ParseText(".temp {" + HttpUtility.HtmlDecode(styleText) + "}");
                foreach (Declaration declaration in result.RuleSets[0].Declarations)
                {
                    // Colours are stored as 8 hex ARGB digits, as in HtmlProperties.Parse; a
                    // background with no colour term is left out.
                    if (declaration.Name == "color" || declaration.Name == "background-color" || declaration.Name == "background")
                    {
                        Term term = declaration.Expression.Terms.FirstOrDefault(x => x.IsColor);
                        if (term != null)
                            styles[declaration.Name] = term.ToColor().ToArgb().ToString("X8");
                    }
                    else
                    {
                        // A repeated name keeps the last declaration.
                        styles[declaration.Name] = declaration.Expression.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // If parsing fails the error is logged and the declarations read up to that point
                // are still returned.
                Logger.Error($"Could not parse inline style '{styleText}'. Exception: {ex.ToString()}.");
            }
            return styles;
        }
    }
}
