using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using BorderStyleType = RallaRen.BorderStyleValues;

namespace RallaRen
{
    /// <summary>
    /// class holding the html attributes for an html node
    /// </summary>
    internal class HtmlProperties
    {
        /// <summary>
        /// heading level of the node
        /// </summary>
        private ushort m_heading = 0;
        /// <summary>
        /// value of text-align attribute
        /// </summary>
        private TextAlign m_textAlign;
        /// <summary>
        /// value of text-indent attribute
        /// </summary>
        private TextIndent m_textIndent;
        /// <summary>
        /// value of line-height attribute
        /// </summary>
        private LineHeight m_lineHeight;
        /// <summary>
        /// value of font-size attribute
        /// </summary>
        private FontSize m_fontSize;
        /// <summary>
        /// the name of the font
        /// </summary>
        private string m_fontName;
        /// <summary>
        /// color applied to text
        /// </summary>
        private string m_color;
        /// <summary>
        /// background color applied to text
        /// </summary>
        private string m_background;

        /// <summary>
        /// Nesting level of a list item, starting at 0 for the outermost list; -1 means the node is
        /// not a list item, and AddListProperties and GetListBullet then do nothing.
        /// </summary>
        private int m_listLevel = -1;
        /// <summary>
        /// boolean saying if the font is bold
        /// </summary>
        private bool m_bold = false;
        /// <summary>
        /// boolean saying if the font is italic
        /// </summary>
        private bool m_italic = false;
        /// <summary>
        /// boolean saying if the font is underlined
        /// </summary>
        private bool m_underline = false;
        /// <summary>
        /// boolean saying if the font is strike throughed
        /// </summary>
        private bool m_strike = false;
        /// <summary>
        /// the borders of the node
        /// </summary>
        private Borders m_borders = null;
        /// <summary>
        /// the paddings of the node
        /// </summary>
        private ElementPadding m_padding = null;
        /// <summary>
        /// the margin of the node
        /// </summary>
        private ElementMargin m_margin = null;
        /// <summary>
        /// priority given to the properties from type, class and id rules, currently 1, 2, 3
        /// </summary>
        private int m_priority;
        /// <summary>
        /// value of the class attribute
        /// </summary>
        private string m_class;
        /// <summary>
        /// value of the id attribute
        /// </summary>
        private string m_id;
        /// <summary>
        /// style sheet properties applied to children of the node
        /// </summary>
        private List<RuleSet> m_innerProperties;
        /// <summary>
        /// the inline style properties defined for this node
        /// </summary>
        private Dictionary<string, string> m_inlineProperties;


        /// <summary>
        /// The width to be given to the node
        /// </summary>
        private int m_width;
        /// <summary>
        /// Height to be given to the node
        /// </summary>
        private int m_height;
        /// <summary>
        /// a URL containing an HTML anchor
        /// </summary>
        private string m_href;
        /// <summary>
        /// anchor name
        /// </summary>
        private string m_name;

        /// <summary>
        /// gets and set the name property of the node
        /// </summary>
        public string Name { get { return m_name; } set { m_name = value; } }

        /// <summary>
        /// gets and sets the href portion of the HREF attribute as defined by
        /// the <see href="https://www.rfc-editor.org/rfc/rfc3986.html#section-3.5">RFC3986</see>
        /// </summary>
        public string Href { get { return m_href; } set { m_href=value; } }

        /// <summary>
        /// gets and sets the height property of the img node
        /// </summary>
        public int Height { get { return m_height; } set { m_height = value; } }

        /// <summary>
        /// gets and sets the width property of the img node
        /// </summary>
        public int Width { get { return m_width; } set { m_width = value; } }
 
        /// <summary>
        /// gets and sets the fontName to be given to the node
        /// </summary>
        public string FontName { get { return m_fontName; } set { m_fontName = value; } }

        /// <summary>
        /// A value of -1 marks a node that is not in a list; 0 and above select the indent and the
        /// bullet.
        /// </summary>
        public int ListLevel { get { return m_listLevel; } set { m_listLevel = value; } }

        /// <summary>
        /// gets and sets the heading to be given to the node
        /// </summary>
        public ushort Heading { get { return m_heading; } set { m_heading = value; } }
        /// <summary>
        /// gets and sets the bold state of the node
        /// </summary>
        public bool Bold { get { return m_bold; } set { m_bold = value; } }
        /// <summary>
        /// gets and sets the italic state of the node
        /// </summary>
        public bool Italic { get { return m_italic; } set { m_italic = value; } }
        /// <summary>
        /// gets and sets the underlined state of the node
        /// </summary>
        public bool Underline { get { return m_underline; } set { m_underline = value; } }
        /// <summary>
        /// gets and sets the strike through state of the node
        /// </summary>
        public bool Strike { get { return m_strike; } set { m_strike = value; } }
        /// <summary>
        /// gets and sets the text-align to be applied to the node
        /// </summary>
        public TextAlign TextAlign { get { return m_textAlign; } set { m_textAlign = value; } }
        /// <summary>
        /// gets and sets the text-indent to be applied to the node
        /// </summary>
        public TextIndent TextIndent { get { return m_textIndent; } set { m_textIndent = value; } }
        /// <summary>
        /// gets and sets the line-height to be applied to the node
        /// </summary>
        public LineHeight LineHeight { get { return m_lineHeight; } set { m_lineHeight = value; } }
        /// <summary>
        /// gets and sets the font size to be applied to the node
        /// </summary>
        public FontSize FontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        /// <summary>
        /// gets and sets the color to be applied to the node
        /// </summary>
        public string Color { get { return m_color; } set { m_color = value; } }
        /// <summary>
        /// gets and sets the background color to be applied to the node
        /// </summary>
        public string Background { get { return m_background; } set { m_background = value; } }
        /// <summary>
        /// gets and set the border (above, below, left and right of the node) properties to be applied to the node
        /// </summary>
        public Borders Borders { get { return m_borders; } set { m_borders = value; } }
        /// <summary>
        /// gets and sets the margin (top, right, bottom and left) properties to be applied to the node
        /// </summary>
        public ElementMargin Margins { get { return m_margin; } set { m_margin = value; } }
        /// <summary>
        /// gets and sets the padding (top, right, bottom and left) properties to be applied to the node
        /// </summary>
        public ElementPadding Paddings { get { return m_padding; } set { m_padding = value; } }
        /// <summary>
        /// gets and sets the priority for the properties that are merged
        /// </summary>
        public int Priority { get { return m_priority; } set { m_priority = value; } }
        /// <summary>
        /// gets and sets the css class for the node
        /// </summary>
        public string Class { get { return m_class; } set { m_class = value; } }

        /// <summary>
        /// gets and sets the css id for the node
        /// </summary>
        public string Id { get { return m_id; } set { m_id = value; } }

        /// <summary>
        /// gets and sets the writing direction of the text, either left-to-right (LTR) or right-to-left (RTL)
        /// </summary>
        public string Dir { get { return m_dir; } set { m_dir = value; } }

        /// <summary>
        /// gets or sets the HTMl tag type
        /// </summary>
        public string HtmlType { get { return m_Htmltype; } set { m_Htmltype = value; } }

        /// <summary>
        /// the the inner properties getter and setter
        /// </summary>
        public List<RuleSet> InnerProperties { get { return m_innerProperties; } set { m_innerProperties = value; } }
        /// <summary>
        /// the inline properties
        /// </summary>
        public Dictionary<string, string> InlineProperties { get { return m_inlineProperties; } set { m_inlineProperties = value; } }

        /// <summary>
        /// The Html Tag type
        /// </summary>
        private string m_Htmltype = string.Empty;

        /// <summary>
        /// The writing direction of the text, valid valyues are LTR or RTL
        /// </summary>
        private string m_dir = string.Empty;

        /// <summary>
        /// constructor, performs initialization of the properties
        /// </summary>
        public HtmlProperties()
        {
            // Borders, paddings and margins are always created here, because OverrideProperites
            // and CopyProperty read their sides on both objects without a null check.
            m_borders = new Borders();
            m_padding = new ElementPadding();
            m_innerProperties = new List<RuleSet>();
            m_priority = 0;
            m_heading = 0;
            m_margin = new ElementMargin();
            m_fontName = null;
        }

        /// <summary>
        /// Function to expand the current style by merging styles from style sheet corresponding to the
        /// type(all styles are merged), class(on class basis it is merged) and id(merged directly)
        /// </summary>
        /// <param name="styleDocument">the style sheet</param>
        public void ExpandStyle(CSSDocument styleDocument)
        {
            // A node with no tag type cannot be matched against type, class or id rules, so its
            // properties stay as they are.
            if (string.IsNullOrEmpty(this.HtmlType))
            {
                return;
            }
            // Rules are collected into a separate object, so that the merge into this node can go
            // through CopyPropertyTo and its priority check.
            HtmlProperties typeProperties = new HtmlProperties();
            List<RuleSet> ruleSet = styleDocument.GetElementProperties(this.HtmlType);
            foreach (RuleSet set in ruleSet)
            {
                // Priority rises from type (1) to class (2) to id (3), and the rules are parsed in
                // that order, so a later and more specific rule overwrites a field set by an
                // earlier one.
                typeProperties.Priority = 1;
                typeProperties.Parse(set);
            }
            // The class attribute may list several classes separated by spaces; a null class
            // yields no entries, and doubled spaces produce no empty class names.
            foreach (string tempClass in (this.Class ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IEnumerable<RuleSet> classSet = styleDocument.GetClassPropertiesFromStyles(this.HtmlType, tempClass);
                foreach (RuleSet set in classSet)
                {
                    typeProperties.Priority = 2;
                    typeProperties.Parse(set);
                }
            }
            IEnumerable<RuleSet> idSet = styleDocument.GetElementPropertiesFromId(this.HtmlType, Id);
            foreach (RuleSet set in idSet)
            {
                typeProperties.Priority = 3;
                typeProperties.Parse(set);
            }

            // typeProperties ends with priority 3 whenever there were any rules, so this node's
            // own values are overwritten unless its Priority is higher than that.
            typeProperties.CopyPropertyTo(this);
        }

        /// <summary>
        /// function to parse a rule set, ruleset contains declations by class selector
        /// </summary>
        /// <param name="set">the rule set to be parsed</param>
        public void Parse(RuleSet set)
        {
            // Collects the rules whose selectors have more than one part; they target descendants
            // and are stored rather than applied to this node.
            RuleSet style = new RuleSet();
            foreach (var selector in set.Selectors)
            {
                // Only the first part of the selector list is dropped; a single-part selector is
                // taken to match this node itself.
                var simpleSelector = selector.SimpleSelectors[0];
                if (selector.SimpleSelectors.Count == 1)
                {
                    foreach (var declaration in set.Declarations)
                    {
                        string value;
                        // Colours are stored as 8 hex digits of the ARGB value, so both style
                        // sheet and inline colours reach the writer in one form; opaque red, for
                        // example, becomes FFFF0000.
                        if (declaration.Name.Trim() == "color" || declaration.Name.Trim() == "background-color")
                        {
                            System.Drawing.Color tempColor = declaration.Expression.Terms[0].ToColor();
                            value = tempColor.ToArgb().ToString("X8");
                        }
                        else
                        {
                            value = declaration.Expression.ToString();
                        }
                        Parse(declaration.Name, value);
                    }
                }
                else
                {
                    // The selector is rebuilt without its first part, so that a child node can
                    // match the rest; "div p" leaves "p".
                    Selector tempSelector = new Selector();
                    for (int itemIndex = 1; itemIndex < selector.SimpleSelectors.Count; itemIndex++)
                    {
                        tempSelector.SimpleSelectors.Add(selector.SimpleSelectors[itemIndex]);
                    }
                    style.Selectors.Add(tempSelector);
                }
            }
            if (style.Selectors.Count > 0)
            {
                // Every shortened selector shares the declarations of the original rule set.
                style.Declarations = set.Declarations;
                this.m_innerProperties.Add(style);
            }
        }

        /// <summary>
        /// copy the current properties to the destination object
        /// </summary>
        /// <param name="destination">the destination to be overridden with properties from the current one</param>
        public void CopyPropertyTo(HtmlProperties destination)
        {
            // Equal priority counts as overriding, so a later source with the same level wins.
            if (destination.Priority <= Priority)
            {
                OverrideProperites(destination);
            }
            else
            {
                CopyProperty(destination);
            }
        }

        /// <summary>
        /// Parses the name and the value of an attribute to apply it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="value">the value of the attribute</param>
        public void Parse(string name, string value)
        {
            // Names are matched exactly after trimming, in lower case; a name that matches no case
            // is ignored.
            name = name.Trim();
            switch (name)
            {
                case "text-align":
                    m_textAlign = new TextAlign(value);
                    break;
                case "text-indent":
                    m_textIndent = new TextIndent(value);
                    break;
                case "line-height":
                    m_lineHeight = new LineHeight(value);
                    break;
                case "color":
                    m_color = value;
                    break;
                case "background":
                case "background-color":
                    m_background = value;
                    break;
                case "font-size":
                    m_fontSize = new FontSize(value);
                    break;
 
                // The shorthand sets all four sides to the same Border object, so a change made to
                // one side later would show on all of them.
                case "border":
                    if (m_borders == null)
                        m_borders = new Borders();
                    m_borders.LeftBorder = new Border(value);
                    m_borders.TopBorder = m_borders.BottomBorder = m_borders.RightBorder = m_borders.LeftBorder;
                    break;
                case "border-top":
                    if (m_borders == null)
                        m_borders = new Borders();
                    m_borders.TopBorder = new Border(value);
                    break;
                case "border-right":
                    if (m_borders == null)
                        m_borders = new Borders();
                    m_borders.RightBorder = new Border(value);
                    break;
                case "border-left":
                    if (m_borders == null)
                        m_borders = new Borders();
                    m_borders.LeftBorder = new Border(value);
                    break;
                case "border-bottom":
                    if (m_borders == null)
                        m_borders = new Borders();
                    m_borders.BottomBorder = new Border(value);
                    break;
                // padding and margin shorthands replace the whole object, which drops any single
                // side set earlier.
                case "padding":
                    m_padding = new ElementPadding(value);
                    break;
                case "margin":
                    m_margin = new ElementMargin(value);
                    break;
                case "margin-top":
                    if (m_margin == null)
                        m_margin = new ElementMargin();
                    m_margin.TopMargin = new Margin(value);
                    break;
                case "margin-bottom":
                    if (m_margin == null)
                        m_margin = new ElementMargin();
                    m_margin.BottomMargin = new Margin(value);
                    break;
                case "margin-left":
                    if (m_margin == null)
                        m_margin = new ElementMargin();
                    m_margin.LeftMargin = new Margin(value);
                    break;
                case "margin-right":
                    if (m_margin == null)
                        m_margin = new ElementMargin();
                    m_margin.RightMargin = new Margin(value);
                    break;
                case "font-style":
                    // Only the exact words are recognised; any other value leaves the current
                    // state as it is.
                    if (value == "italic")
                        m_italic = true;
                    else if (value == "normal")
                        m_italic = false;
                    break;
                case "font-weight":
                    if (value == "bold")
                        m_bold = true;
                    else if (value == "normal")
                        m_bold = false;
                    break;
                case "text-decoration":
                    // Only these four exact strings are handled; any other combination or order
                    // leaves both flags unchanged.
                    if (value == "underline strike")
                    {
                        m_underline = true;
                        m_strike = true;
                    }
                    else if (value == "underline")
                        m_underline = true;
                    else if (value == "strike")
                        m_strike = true;
                    else if (value == "none")
                    {
                        m_underline = false;
                        m_strike = false;
                    }
                    break;
                case "font-family":
                    {
                        //  Take just the 1st font-name, so any futher fonts will be ignored
                        string[] fontFamilySplit = value.Split(',');

                        //  Remove any punctuation from the firstFontName
                        var firstFontName = new System.Text.StringBuilder();
                        // Only the first family in the list is used; "'Times New Roman', serif"
                        // gives Times New Roman with the quotes removed.
                        string unsanitizedFontName = fontFamilySplit[0];
                        for (int i = 0; i < unsanitizedFontName.Length; ++i)
                        {
                            char currLetter = unsanitizedFontName[i];
                            if (!char.IsPunctuation(currLetter))
                            {
                                firstFontName.Append(currLetter);
                            }
                        }

                        FontName = firstFontName.ToString();
                        break;
                    }
                case "height":
                    // A height that does not parse as a whole number, such as "100px", sets the
                    // height to 0.
                    int.TryParse(value, out m_height);
                    break;
                case "width":
                    // Width is truncated to a whole number, unlike height, which is read with
                    // int.TryParse.
                    m_width = (int)HtmlUtil.ParseValue(value);
                    break;
                case "href":
                    HtmlUtil.SanitizeLocalHrefCandidate(ref value);
                    m_href = value;
                    break;
                case "name":
                    m_name = value;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Overrides the properties with the current object
        /// </summary>
        /// <param name="destination"></param>
        public void OverrideProperites(HtmlProperties destination)
        {
            // The list of child rules is handed over by reference, so both objects then share one
            // list.
            if (InnerProperties.Count > 0)
                destination.InnerProperties = InnerProperties;
            if (m_textAlign != null)
                destination.m_textAlign = m_textAlign;
            if (m_textIndent != null)
                destination.m_textIndent = m_textIndent;
            if (m_lineHeight != null)
                destination.m_lineHeight = m_lineHeight;
            if (m_fontSize != null)
                destination.m_fontSize = m_fontSize;
            if (m_fontName != null)
                destination.m_fontName = m_fontName;
            if (!string.IsNullOrEmpty(m_color))
                destination.m_color = m_color;
            if (!string.IsNullOrEmpty(m_background))
                destination.m_background = m_background;
            // Only a right-to-left direction is carried over, so an override never turns a
            // right-to-left node back to left-to-right.
            if (m_dir.Equals("RTL", StringComparison.InvariantCultureIgnoreCase))
                destination.Dir = m_dir;
            // Bold and italic are carried over only when set, so an override can add them but
            // never clear them.
            if (m_italic)
                destination.m_italic = m_italic;
            if (m_bold)
                destination.m_bold = m_bold;

            if (this.m_padding.TopPadding != null)
                destination.m_padding.TopPadding = this.m_padding.TopPadding;
            if (this.m_padding.BottomPadding != null)
                destination.m_padding.BottomPadding = this.m_padding.BottomPadding;
            if (this.m_padding.LeftPadding != null)
                destination.m_padding.LeftPadding = this.m_padding.LeftPadding;
            if (this.m_padding.RightPadding != null)
                destination.m_padding.RightPadding = this.m_padding.RightPadding;

            if (this.m_margin.TopMargin != null)
                destination.m_margin.TopMargin = this.m_margin.TopMargin;
            if (this.m_margin.BottomMargin != null)
                destination.m_margin.BottomMargin = this.m_margin.BottomMargin;
            if (this.m_margin.LeftMargin != null)
                destination.m_margin.LeftMargin = this.m_margin.LeftMargin;
            if (this.m_margin.RightMargin != null)
                destination.m_margin.RightMargin = this.m_margin.RightMargin;

            if (this.m_borders.TopBorder != null)
                destination.m_borders.TopBorder = this.m_borders.TopBorder;
            if (this.m_borders.BottomBorder != null)
                destination.m_borders.BottomBorder = this.m_borders.BottomBorder;
            if (this.m_borders.RightBorder != null)
                destination.m_borders.RightBorder = this.m_borders.RightBorder;
            if (this.m_borders.LeftBorder != null)
                destination.m_borders.LeftBorder = this.m_borders.LeftBorder;

            // Width is copied only when it is not 0, so an override with no width keeps the
            // width of the destination.
            if (m_width != 0)
                destination.m_width = m_width;
       }

        /// <summary>
        /// copy the properties to the destination provided they are not found in the destination
        /// </summary>
        /// <param name="destination">the object where they have to be copied</param>
        public void CopyProperty(HtmlProperties destination)
        {
            // Fills only the values the destination lacks, so the values it already has take
            // precedence over those of this object.
            if (destination.m_textAlign == null)
            {
                if (m_textAlign != null)
                    destination.m_textAlign = m_textAlign;
            }
            if (destination.m_textIndent == null)
            {
                if (m_textIndent != null)
                    destination.m_textIndent = m_textIndent;
            }
            if (destination.m_lineHeight == null)
            {
                if (m_lineHeight != null)
                    destination.m_lineHeight = m_lineHeight;
            }
            if (destination.m_fontSize == null)
            {
                if (m_fontSize != null)
                    destination.m_fontSize = m_fontSize;
            }
            if (destination.m_fontName == null)
            {
                 if (m_fontName != null)
                    destination.m_fontName = m_fontName;
            }
            if (string.IsNullOrEmpty(destination.m_color))
            {
                if (!string.IsNullOrEmpty(m_color))
                    destination.m_color = m_color;
            }
            if (string.IsNullOrEmpty(destination.m_background))
            {
                if (!string.IsNullOrEmpty(m_background))
                    destination.m_background = m_background;
            }
            // Direction is copied even when this object's direction is empty.
            if (string.IsNullOrEmpty(destination.Dir))
                destination.Dir = m_dir;
            if (!destination.m_italic)
            {
                if (m_italic)
                    destination.m_italic = m_italic;
            }
            if (!destination.m_bold)
            {
                if (m_bold)
                    destination.m_bold = m_bold;
            }
            if (destination.m_padding.TopPadding == null)
            {
                if (this.m_padding.TopPadding != null)
                    destination.m_padding.TopPadding = this.m_padding.TopPadding;
            }
            if (destination.m_padding.BottomPadding == null)
            {
                if (this.m_padding.BottomPadding != null)
                    destination.m_padding.BottomPadding = this.m_padding.BottomPadding;
            }
            if (destination.m_padding.LeftPadding == null)
            {
                if (this.m_padding.LeftPadding != null)
                    destination.m_padding.LeftPadding = this.m_padding.LeftPadding;
            }
            if (destination.m_padding.RightPadding == null)
            {
                if (this.m_padding.RightPadding != null)
                    destination.m_padding.RightPadding = this.m_padding.RightPadding;
            }


            if (destination.m_margin.TopMargin == null)
            {
                if (this.m_margin.TopMargin != null)
                    destination.m_margin.TopMargin = this.m_margin.TopMargin;
            }
            if (destination.m_margin.BottomMargin == null)
            {
                if (this.m_margin.BottomMargin != null)
                    destination.m_margin.BottomMargin = this.m_margin.BottomMargin;
            }
            if (destination.m_margin.LeftMargin == null)
            {
                if (this.m_margin.LeftMargin != null)
                    destination.m_margin.LeftMargin = this.m_margin.LeftMargin;
            }
            if (destination.m_margin.RightMargin == null)
            {
                if (this.m_margin.RightMargin != null)
                    destination.m_margin.RightMargin = this.m_margin.RightMargin;
            }


            // This reads the Borders property rather than the field; both return the same object.
            if (destination.Borders.TopBorder == null)
            {
                if (this.m_borders.TopBorder != null)
                    destination.m_borders.TopBorder = this.m_borders.TopBorder;
            }
            if (destination.Borders.BottomBorder == null)
            {
                if (this.m_borders.BottomBorder != null)
                    destination.m_borders.BottomBorder = this.m_borders.BottomBorder;
            }
            if (destination.Borders.RightBorder == null)
            {
                if (this.m_borders.RightBorder != null)
                    destination.m_borders.RightBorder = this.m_borders.RightBorder;
            }
            if (destination.Borders.LeftBorder == null)
            {
                if (this.m_borders.LeftBorder != null)
                    destination.m_borders.LeftBorder = this.m_borders.LeftBorder;
            }
        }

        /// <summary>
        /// Write the properties in xml
        /// </summary>
        /// <param name="writer">the xml writer where the nodes has be written</param>
        public void WriteAttributes(XmlWriter writer)
        {
            WriteAttributesImpl(writer);
        }

        /// <summary>
        /// Sets the left margin to 48 px per level, counted from 1; level 2, for example, gets (2 +
        /// 1) * 48 = 144 px.
        /// </summary>
        public void AddListProperties()
        {
            if (m_listLevel == -1)
            {
                return;
            }

            // Indent list items according to their level
            var tempHtmlProperties = new HtmlProperties();
            tempHtmlProperties.Margins = new ElementMargin(
                String.Format(
                    "0px 0px 0px {0}px",
                    (m_listLevel + 1) * 48
                )
            );
            // Applied as an override, so the list indent replaces any left margin coming from the
            // styles, and the other sides keep their values.
            tempHtmlProperties.OverrideProperites(this);
        }

        /// <summary>
        /// Bullet for a list item: a filled circle at level 0, a hollow circle at level 1 and a
        /// square at deeper levels; empty when the node is not in a list.
        /// </summary>
        public string GetListBullet()
        {
            if (m_listLevel == -1)
            {
                return String.Empty;
            }

            switch(m_listLevel)
            {
                case 0:
                    return "●";
                case 1:
                    return "○";
                default:
                    return "■";
            }
        }

        /// <summary>
        /// Write the properties in the xml
        /// </summary>
        /// <param name="writer">the xml writer where the node has to be written</param>
        private void WriteAttributesImpl(XmlWriter writer)
        {
            if (m_dir.Equals("RTL", StringComparison.InvariantCultureIgnoreCase))
            {
                writer.WriteAttributeString("bidi", "true");
            }
            if (m_heading > 0)
            {
                writer.WriteAttributeString("heading", this.m_heading.ToString());
            }
            if (m_textAlign != null)
            {
                writer.WriteAttributeString("text-align", this.m_textAlign.ToString());
            }
            if (m_textIndent != null)
            {
                writer.WriteAttributeString("first-line-indent", this.m_textIndent.ToString());
            }
            if (m_lineHeight != null)
            {
                // The value object may exist yet convert to an empty string, as for normal or
                // percent, and then the attribute is left out.
                if (!String.IsNullOrEmpty(this.m_lineHeight.ToString()))
                {
                    writer.WriteAttributeString("line-height", this.m_lineHeight.ToString());
                }
            }
            if (!String.IsNullOrEmpty(m_color))
            {
                writer.WriteAttributeString("color", m_color);
            }
            if (!String.IsNullOrEmpty(m_background))
            {
                // The same colour is written a second time as fill, so that it also applies when
                // the node is a table cell.
                writer.WriteAttributeString("background", m_background);
                
                // Background color of a table cell
                writer.WriteAttributeString("fill", m_background);
            }
            if (m_fontSize != null)
            {
                if (!String.IsNullOrEmpty(this.m_fontSize.ToString()))
                {
                    writer.WriteAttributeString("font-size", this.m_fontSize.ToString());
                }
            }
            if (m_italic)
            {
                writer.WriteAttributeString("font-style", "italic");
            }
            if (m_bold)
            {
                writer.WriteAttributeString("font-weight", "bold");
            }
            if (m_underline)
            {
                writer.WriteAttributeString("underline", "true");
            }
            if (m_strike)
            {
                writer.WriteAttributeString("strike", "true");
            }
            // The font attribute is written even when no font has been set.
            writer.WriteAttributeString("font", m_fontName);

            WriteMargins(writer);
            WritePaddings(writer);
            if (this.m_borders != null)
                WriteBorders(writer);
            WriteAnchorAttributes(writer);
        }

        /// <summary>
        /// Write the anchor attribute in the xml
        /// </summary>
        /// <param name="writer">the xml writer where the node has to be written</param>
        private void WriteAnchorAttributes(XmlWriter writer)
        {
            if (!string.IsNullOrEmpty(m_href))
            {
                writer.WriteAttributeString("href", m_href);
            }
        }

        /// <summary>
        /// Write the margin attribute in the xml
        /// </summary>
        /// <param name="writer">the xml writer where the node has to be written</param>
        private void WriteMargins(XmlWriter writer)
        {
            // Margins are written only when they are greater than zero, so negative margins are
            // left out.
            double marginValue = 0;
            if (this.m_margin != null && this.m_margin.TopMargin != null)
            {
                marginValue += this.m_margin.TopMargin.Length.Value;
            }
            if (marginValue > 0)
            {
                writer.WriteAttributeString("margin-top", marginValue.ToString());
            }

            marginValue = 0;
            if (this.m_margin != null && this.m_margin.BottomMargin != null)
            {
                marginValue += this.m_margin.BottomMargin.Length.Value;
            }
            if (marginValue > 0)
            {
                writer.WriteAttributeString("margin-bottom", marginValue.ToString());
            }

            marginValue = 0;
            if (this.m_margin != null && this.m_margin.LeftMargin != null)
            {
                marginValue += this.m_margin.LeftMargin.Length.Value;
            }
            if (marginValue > 0)
            {
                writer.WriteAttributeString("margin-left", marginValue.ToString());
            }

            marginValue = 0;
            if (this.m_margin != null && this.m_margin.RightMargin != null)
            {
                marginValue += this.m_margin.RightMargin.Length.Value;
            }
            if (marginValue > 0)
            {
                writer.WriteAttributeString("margin-right", marginValue.ToString());
            }
        }

        /// <summary>
        /// Write the padding attributes in the xml
        /// </summary>
        /// <param name="writer">the xml writer where the nodes have to be written</param>
        private void WritePaddings(XmlWriter writer)
        {
            if (m_padding == null)
            {
                return;
            }
            // Holds the sides in top, right, bottom, left order; sides that are missing or not
            // positive stay at 0.
            double[] paddings = new double[4];
            if (this.m_padding.TopPadding != null && this.m_padding.TopPadding.Length.Value > 0)
            {
                paddings[0] = this.m_padding.TopPadding.Length.Value;
            }
            if (this.m_padding.RightPadding != null && this.m_padding.RightPadding.Length.Value > 0)
            {
                paddings[1] = this.m_padding.RightPadding.Length.Value;
            }
            if (this.m_padding.BottomPadding != null && this.m_padding.BottomPadding.Length.Value > 0)
            {
                paddings[2] = this.m_padding.BottomPadding.Length.Value;
            }
            if (this.m_padding.LeftPadding != null && this.m_padding.LeftPadding.Length.Value > 0)
            {
                paddings[3] = this.m_padding.LeftPadding.Length.Value;
            }
            // The attribute is left out only when all four sides are 0; for example "0,5,0,5".
            if (paddings.Any(x => x != 0))
            {
                String paddingValue = String.Join(",", paddings);
                writer.WriteAttributeString("padding", paddingValue);
            }
        }

        /// <summary>
        /// Write the border for an element in xml
        /// </summary>
        /// <param name="writer">the xml writer where the properties have to be written</param>
        private void WriteBorders(XmlWriter writer)
        {
            // A side is written only when its style is not none and its width is not zero.
            if ((m_borders.TopBorder != null) && (m_borders.TopBorder.BorderStyle.Value != BorderStyleType.none) && (m_borders.TopBorder.BorderWidth.Value.Value != 0))
            {
                writer.WriteAttributeString("border-top-color", m_borders.TopBorder.Color);
                writer.WriteAttributeString("border-top-width", m_borders.TopBorder.BorderWidth.Value.ToString());
            }
            if ((m_borders.BottomBorder != null) && (m_borders.BottomBorder.BorderStyle.Value != BorderStyleType.none) && (m_borders.BottomBorder.BorderWidth.Value.Value != 0))
            {
                writer.WriteAttributeString("border-bottom-color", m_borders.BottomBorder.Color);
                writer.WriteAttributeString("border-bottom-width", m_borders.BottomBorder.BorderWidth.Value.ToString());
            }
            if ((m_borders.LeftBorder != null) && (m_borders.LeftBorder.BorderStyle.Value != BorderStyleType.none) && (m_borders.LeftBorder.BorderWidth.Value.Value != 0))
            {
                writer.WriteAttributeString("border-left-color", m_borders.LeftBorder.Color);
                writer.WriteAttributeString("border-left-width", m_borders.LeftBorder.BorderWidth.Value.ToString());
            }
            if ((m_borders.RightBorder != null) && (m_borders.RightBorder.BorderStyle.Value != BorderStyleType.none) && (m_borders.RightBorder.BorderWidth.Value.Value != 0))
            {
                writer.WriteAttributeString("border-right-color", m_borders.RightBorder.Color);
                writer.WriteAttributeString("border-right-width", m_borders.RightBorder.BorderWidth.Value.ToString());
            }
        }
    }
}
