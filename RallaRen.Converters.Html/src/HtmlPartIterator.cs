/*
 * Walks a list of parsed HTML parts and keeps a stack of the open tags that mirrors their nesting.
 * Tags are closed implicitly by the MustAutoClose rules. CSS is collected from style blocks and
 * from linked stylesheets that resolve to a stream. Each tag's properties are computed once, when
 * it is pushed. Callers call MoveNext, then read Current, Tags or one of the GetCurrentProperties
 * overloads, which merge the stored properties down the stack. Because properties are fixed at
 * push time, a stylesheet affects only tags opened after it loads, and the list level follows
 * every Push and Pop of a list item.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace RallaRen
{
    internal class HtmlPartIterator
    {
        /// <summary>
        /// Open tags, innermost on top. Text parts are never pushed, so every entry is a Start or
        /// Empty tag, and an Empty tag lasts only until the next part because MustAutoClose closes
        /// any tag that is not a Start tag.
        /// </summary>
        private Stack<HtmlTagInfo> m_tagInfoStack = new Stack<HtmlTagInfo>();
        private HtmlTagInfo m_current;
        /// <summary>
        /// Enumerator over the caller's list; Cleanup rewinds it when the parts run out.
        /// </summary>
        private IEnumerator<HtmlPart> m_crtPart;
        private Uri m_baseUri;

        /// <summary>
        /// Parsed stylesheets in load order; ParseTagProperties applies them in this order to each
        /// newly pushed tag.
        /// </summary>
        private List<CSSDocument> stylesheets = new List<CSSDocument>();
        /// <summary>
        /// Number of open list-item tags minus one: -1 with none open, 0 inside one li, 1 inside a
        /// nested li. Push and Pop are the only places that change it.
        /// </summary>
        private int m_crtListLevel = -1;

        public HtmlPartIterator(List<HtmlPart> parts, Uri baseUri)
        {
            m_crtPart = parts.GetEnumerator();
            m_baseUri = baseUri;
        }

        /// <summary>
        /// Returns false once the parts run out, after Cleanup has emptied the stack and set
        /// Current to null.
        /// </summary>
        public bool MoveNext()
        {
            if (!m_crtPart.MoveNext())
            {
                Cleanup();
                return false;
            }

            Update();
            return true;
        }

        private void Update()
        {
            // The new part's tag info drives both the closing loop and the push below.
            m_current = HtmlConverterImpl.GetTagInfo(m_crtPart.Current);

            //child tags of an autoclosable tag should be subordinated to the closable tag
            while (m_tagInfoStack.Count != 0)
            {
                // Pops while the top must close before the current part. An end tag closes every
                // tag above its match and then the match itself: with stack html, body, p and an
                // end body, p is popped, then body, and the loop stops. An end tag with no match
                // on the stack empties it.
                if (m_tagInfoStack.Peek().MustAutoClose(m_current))
                {
                    HtmlTagInfo prevInfo = Pop();
                    if (m_current.TagType == HtmlTagType.End && prevInfo.Name == m_current.Name)
                        break;
                }
                else
                {
                    break;
                }
            }

            //m_tagInfoStack should always contain the hierarchy of tags from the start tag to the current text
            if (m_current.TagType == HtmlTagType.Start || m_current.TagType == HtmlTagType.Empty)
            {
                // Properties are computed only here, with the stylesheets loaded so far.
                m_current.Properties = this.ParseTagProperties(m_current, m_crtPart.Current);
                Push(m_current);
            }

            if (m_tagInfoStack.Count != 0)
            {
                // Text whose innermost open tag is style is loaded as CSS, and the early return
                // skips the link check.
                if (m_tagInfoStack.Peek().Name == "style" && m_current.TagType == HtmlTagType.Text)
                {
                    LoadStylesheet(m_current.Text);
                    return;
                }

                // A link has just been pushed, so the stack is not empty here. Only a rel of
                // stylesheet or text/css whose href TryParseLocalUrl turns into a stream is
                // loaded; anything else is skipped without a message.
                if (m_current.Name == "link")
                {
                    // A missing rel is treated as empty before Trim is called on the value
                    // GetAttributeValue returns.
                    string rel = (HtmlPart.GetAttributeValue(m_crtPart.Current, "rel") ?? String.Empty).Trim();
                    if (rel == "text/css" || rel == "stylesheet")
                    {
                        string href = HtmlPart.GetAttributeValue(m_crtPart.Current, "href");
                        MemoryStream stylesheetStream;

                        if (HtmlConverterImpl.TryParseLocalUrl(this.m_baseUri, href, out stylesheetStream))
                        {
                            // The whole stream is read as one string and parsed like an inline
                            // style block.
                            string stylesheetText = new StreamReader(stylesheetStream).ReadToEnd();
                            LoadStylesheet(stylesheetText);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Pop and Push keep m_crtListLevel equal to the open list items minus one, and every stack
        /// change made in Update goes through them.
        /// </summary>
        private HtmlTagInfo Pop() {
            //check any extra tags we need to close for the list generation
            if (m_tagInfoStack.Peek().IsKindOf(ElementType.ListItem))
                m_crtListLevel--;

            return m_tagInfoStack.Pop();
        }
        private void Push(HtmlTagInfo tagInfo) {
            if (tagInfo.IsKindOf(ElementType.ListItem))
                m_crtListLevel++;

            m_tagInfoStack.Push(tagInfo);
        }

        public HtmlTagInfo Current
        {
            get { return m_current; }
        }
        /// <summary>
        /// Exposes the live stack, not a copy; changing it directly bypasses the list-level
        /// counter.
        /// </summary>
        public Stack<HtmlTagInfo> Tags {
            get { return m_tagInfoStack; }
        }
        private void Cleanup()
        {
            m_tagInfoStack.Clear();
            m_current = null;
            // Reset rewinds the list enumerator, so a later MoveNext starts again from the first
            // part.
            m_crtPart.Reset();
        }

        /// <summary>
        /// The order sets precedence: tag-name defaults come first, then the attribute-based
        /// optional properties, then each stylesheet in load order, and the inline style attribute
        /// last.
        /// </summary>
        public HtmlProperties ParseTagProperties(HtmlTagInfo tagInfo, HtmlPart htmlPart)
        {
            HtmlProperties prop = new HtmlProperties();
            prop.HtmlType = tagInfo.Name;

            prop.Class = HtmlPart.GetAttributeValue(htmlPart, "class");
            prop.Id = HtmlPart.GetAttributeValue(htmlPart, "id");
            prop.Dir = HtmlPart.GetAttributeValue(htmlPart, "dir");

            #region check for the style tags/attributes
            string styleAttr = HtmlPart.GetAttributeValue(htmlPart, "style");
            // The inline declarations are kept here as raw key/value pairs and applied only at the
            // end of this method.
            prop.InlineProperties = HtmlStyleSheet.ParseInlineStyle(styleAttr);
            #endregion

            AddElementSpecificProperties(prop);

            HtmlPropertiesHandler.SetOptionalProperties(prop, tagInfo, htmlPart);

            if (stylesheets.Count != 0)
            {
                foreach (CSSDocument stylesheet in stylesheets)
                {
                    // Each stylesheet expands prop in load order, so a later stylesheet is applied
                    // after an earlier one.
                    prop.ExpandStyle(stylesheet);
                }
            }
            // The inline declarations are parsed into a separate HtmlProperties object, which then
            // calls OverrideProperites with prop once everything else has been set.
            if (prop.InlineProperties.Count != 0)
            {
                HtmlProperties inlinedProp = new HtmlProperties();
                foreach (string key in prop.InlineProperties.Keys)
                {
                    inlinedProp.Parse(key, prop.InlineProperties[key]);
                }
                inlinedProp.OverrideProperites(prop);
            }
            return prop;
        }



        /// <summary>
        /// An exception during parsing is logged as a warning and that stylesheet is dropped, so
        /// conversion goes on. Null or empty text adds an empty CSSDocument without running the
        /// parser.
        /// </summary>
        public void LoadStylesheet(string styles)
        {
            try
            {
                CSSParser cssParser = new CSSParser();
                CSSDocument stylesheet = new CSSDocument();

                if (!String.IsNullOrEmpty(styles))
                    stylesheet = cssParser.ParseText(styles);

                this.stylesheets.Add(stylesheet);                
            }
            catch (Exception e)
            {                
                Logger.Warn("CSS parsing error: " + e.Message);
            }
        }

        /// <summary>
        /// Merges the properties of every open tag. Stack.ToArray puts the top at index 0, so the
        /// loop runs from the outermost tag at the last index to the innermost at index 0, and
        /// inner tags are applied last. With an empty stack a blank HtmlProperties is returned and
        /// ListLevel is not set.
        /// </summary>
        public HtmlProperties GetCurrentProperties()
        {
            HtmlProperties properties = new HtmlProperties();

            if (m_tagInfoStack.Count == 0)
                return properties;

            properties.HtmlType = m_tagInfoStack.Peek().Name;
            
            HtmlTagInfo[] tagArray = m_tagInfoStack.ToArray();

            //update all elements from bottom of the stack down towards the top
            for (int i = tagArray.Length -1; i != -1; i--)
            {
                tagArray[i].Properties.OverrideProperites(properties);
            }
                        
            properties.ListLevel = m_crtListLevel;
            return properties;
        }

        /// <summary>
        /// Treats ancestors and the innermost tag differently: for a stack p, td, tr, table (top
        /// first), the tags table, tr and td go through UpdateFromParentToChild, and p alone goes
        /// through OverrideElementProperties.
        /// </summary>
        public HtmlProperties GetCurrentProperties(string htmlType)
        {
            HtmlProperties properties = new HtmlProperties();

            if (m_tagInfoStack.Count == 0)
                return properties;

            // With no type given, the type is the current tag's name when that tag is the top of
            // the stack, and "p" for loose text. Otherwise it is not set here.
            if (String.IsNullOrEmpty(htmlType))
            {
                if (Current.Name == m_tagInfoStack.Peek().Name)
                    properties.HtmlType = Current.Name;
                else if (Current.TagType == HtmlTagType.Text)
                    properties.HtmlType = "p";
            }
            else
            {
                properties.HtmlType = htmlType;
            }

            HtmlTagInfo[] crtTagInfos = m_tagInfoStack.ToArray();
            // The loop stops at index 1 because index 0, the top, is handled separately below.
            for (int i = crtTagInfos.Length - 1;i>0;i--)
            {
                HtmlPropertiesHandler.UpdateFromParentToChild(crtTagInfos[i].Properties, properties);
            }
            HtmlPropertiesHandler.OverrideElementProperties(crtTagInfos[0].Properties, properties);

            properties.ListLevel = this.m_crtListLevel;

            return properties;
        }

        /// <summary>
        /// Tag-name defaults, applied before stylesheets and inline styles so that those can
        /// replace them. Names not listed here get nothing.
        /// </summary>
        private void AddElementSpecificProperties(HtmlProperties properties)
        {
            string htmlType = properties.HtmlType;

            switch (htmlType)
            {
                #region HEADING##########################
                // Heading font sizes step down by 2, from 18 for h1 to 8 for h6, while the margin
                // strings grow from 8px to 28px and Heading records the level.
                case "h1":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 18d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("8px 0px");
                    properties.Heading = 1;
                    break;
                case "h2":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 16d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("10px 0px");
                    properties.Heading = 2;
                    break;
                case "h3":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 14d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("12px 0px");
                    properties.Heading = 3;
                    break;
                case "h4":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 12d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("16px 0px");
                    properties.Heading = 4;
                    break;
                case "h5":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 10d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("20px 0px");
                    properties.Heading = 5;
                    break;
                case "h6":
                    properties.FontSize = new FontSize();
                    properties.FontSize.type = FontSizeValues.length;
                    properties.FontSize.value = 8d;
                    properties.Bold = true;
                    properties.Margins = new ElementMargin("28px 0px");
                    properties.Heading = 6;
                    break;
                #endregion
                #region FORMATING TAGS##########################
                // i and em share the italic flag, and b and strong share the bold flag.
                case "i":
                case "em":
                    properties.Italic = true;
                    break;
                case "b":
                case "strong":
                    properties.Bold = true;
                    break;
                case "center":
                    properties.TextAlign = new TextAlign("center");
                    break;
                case "u":
                    properties.Underline = true;
                    break;
                case "s":
                    properties.Strike = true;
                    break;
                #endregion
                // Anchors get blue text by default.
                case "a":
                    properties.Color = "blue";
                    break;
                // Header cells default to bold, centred text.
                case "th":
                    properties.Bold = true;
                    properties.TextAlign = new TextAlign("center");
                    break;
            }
        }
    }
}
