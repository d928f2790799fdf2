/*
 * Passes style values from a parent tag's HtmlProperties down to a child's, and fills properties
 * from presentational HTML attributes. UpdateFromParentToChild picks one of two merge paths from
 * the parent and child tag names. The special path, for block content inside tables or div
 * elements, copies the common text properties and hands margins, borders and paddings to each
 * box's own Update. The direct path copies every set value, including box sides and link data.
 * SetOptionalProperties runs separately and turns align, cellpadding, href, name and bgcolor into
 * property values through Parse.
 */
using RallaRen.LayoutEngine.Fonts;
namespace RallaRen
{
    /// <summary>
    /// Central location to update the CSS properties on Tags and attributes
    /// </summary>
    class HtmlPropertiesHandler
    {
        public HtmlPropertiesHandler()
        {
        }

        /// <summary>
        /// Updates the CSS properties of one HTML tag based on parents.
        /// </summary>
        /// <param name="parent">Parent tag and sttributes</param>
        /// <param name="child">Child tag and attributes</param>
        public static void UpdateFromParentToChild(HtmlProperties parent, HtmlProperties child)
        {
            // Only table-family and div parents can take the special path; for any other parent
            // the switch falls through to the direct copy below.
            switch (parent.HtmlType)
            {
                case "table":
                case "tr":
                case "td":
                case "th":
                    // Block-level children and images inside a table, row or cell use the special
                    // path. For example, a td parent with a p child goes there, while a td parent
                    // with a span or div child falls through to the direct copy.
                    switch (child.HtmlType)
                    {
                        case "table":
                        case "dl":
                        case "ul":
                        case "ol":
                        case "dt":
                        case "dd":
                        case "tr":
                        case "td":
                        case "th":
                        case "p":
                        case "h1":
                        case "h2":
                        case "h3":
                        case "h4":
                        case "h5":
                        case "h6":
                        case "pre":
                        case "img":
                            SpecialUpdateFromParentToChild(parent, child);
                            // Returning here keeps the direct copy from also running, which would
                            // otherwise assign the parent's box sides to the child outright.
                            return;
                    }
                    break;
                case "div":
                    // The same idea applies to div parents, except that a nested div counts as
                    // block content and table, tr, td, th and img do not; a div parent with a
                    // table child therefore takes the direct copy.
                    switch (child.HtmlType)
                    {
                        case "dl":
                        case "ul":
                        case "ol":
                        case "dt":
                        case "dd":
                        case "p":
                        case "h1":
                        case "h2":
                        case "h3":
                        case "h4":
                        case "h5":
                        case "h6":
                        case "div":
                        case "pre":
                            SpecialUpdateFromParentToChild(parent, child);
                            return;
                    }
                    break;
            }
            OverrideElementProperties(parent, child);
        }

        /// <summary>
        /// Process some attributes that exist in a HTML tag but not necessarily as a css property
        /// </summary>
        /// <param name="properties">Css properties on a tag</param>
        /// <param name="htmlTagInfo">Current Html tag</param>
        /// <param name="htmlPart">Html tag and attributes</param>
        public static void SetOptionalProperties(HtmlProperties properties,
                                                 HtmlTagInfo htmlTagInfo,
                                                 HtmlPart htmlPart)
        {
            // String matching in a switch is case-sensitive, so only lowercase tag names reach
            // these cases.
            switch (htmlTagInfo.Name)
            {
                case "td":
                case "th":
                case "tr":
                case "div":
                case "p":
                    // The align attribute on cells, rows, div and p becomes text-align; an
                    // attribute that is absent or empty leaves the properties untouched.
                    string value = HtmlPart.GetAttributeValue(htmlPart, "align");
                    if (!string.IsNullOrEmpty(value))
                    {
                        properties.Parse("text-align", value);
                    }
                    break;
                case "table":
                    // The variable declared in the first case section stays in scope here and is
                    // reused; cellpadding on a table is fed in as the padding shorthand.
                    value = HtmlPart.GetAttributeValue(htmlPart, "cellpadding");
                    if (!string.IsNullOrEmpty(value))
                    {
                        properties.Parse("padding", value);
                    }
                    break;
                case "a":
                    SetAnchorSpecificProperties(properties, htmlPart);
                    break;
            }

            // bgcolor is applied on every tag, after the tag-specific handling, and is parsed as
            // the background property.
            string colorvalue = HtmlPart.GetAttributeValue(htmlPart, "bgcolor");
            if (!string.IsNullOrEmpty(colorvalue))
            {
                properties.Parse("background", colorvalue);
            }
        }

        /// <summary>
        /// For Anchor tags, process href and name attributes.
        /// </summary>
        /// <param name="properties">CSS properties</param>
        /// <param name="htmlPart">Html tag with attributes</param>
        private static void SetAnchorSpecificProperties(HtmlProperties properties, HtmlPart htmlPart)
        {
            // Only non-empty href and name attributes are stored, so an anchor without them keeps
            // any link data it already has.
            string href = HtmlPart.GetAttributeValue(htmlPart, "href");
            if (!string.IsNullOrEmpty(href))
            {
                properties.Parse("href", href);
            }

            string name = HtmlPart.GetAttributeValue(htmlPart, "name");
            if (!string.IsNullOrEmpty(name))
            {
                properties.Parse("name", name);
            }
        }

        /// <summary>
        /// Updates the CSS properties on the passed elementProperties if a corresponding property is available in the properties.
        /// </summary>
        /// <param name="properties">Source properties</param>
        /// <param name="elementProperties">Destination properties</param>
        public static void OverrideElementProperties(HtmlProperties properties, HtmlProperties elementProperties)
        {
            // Every value set on the source replaces the destination's value, whether or not the
            // destination already had one; a side that is null on the source leaves the
            // destination's side as it was.
            OverrideCommonProperties(properties, elementProperties);

            if (properties.Paddings.TopPadding != null)
            {
                elementProperties.Paddings.TopPadding = properties.Paddings.TopPadding;
            }
            if (properties.Paddings.BottomPadding != null)
            {
                elementProperties.Paddings.BottomPadding = properties.Paddings.BottomPadding;
            }
            if (properties.Paddings.LeftPadding != null)
            {
                elementProperties.Paddings.LeftPadding = properties.Paddings.LeftPadding;
            }
            if (properties.Paddings.RightPadding != null)
            {
                elementProperties.Paddings.RightPadding = properties.Paddings.RightPadding;
            }
            if (properties.Margins.TopMargin != null)
            {
                elementProperties.Margins.TopMargin = properties.Margins.TopMargin;
            }
            if (properties.Margins.BottomMargin != null)
            {
                elementProperties.Margins.BottomMargin = properties.Margins.BottomMargin;
            }
            if (properties.Margins.LeftMargin != null)
            {
                elementProperties.Margins.LeftMargin = properties.Margins.LeftMargin;
            }
            if (properties.Margins.RightMargin != null)
            {
                elementProperties.Margins.RightMargin = properties.Margins.RightMargin;
            }
            if (properties.Borders.TopBorder != null)
            {
                elementProperties.Borders.TopBorder = properties.Borders.TopBorder;
            }
            if (properties.Borders.BottomBorder != null)
            {
                elementProperties.Borders.BottomBorder = properties.Borders.BottomBorder;
            }
            if (properties.Borders.RightBorder != null)
            {
                elementProperties.Borders.RightBorder = properties.Borders.RightBorder;
            }
            if (properties.Borders.LeftBorder != null)
            {
                elementProperties.Borders.LeftBorder = properties.Borders.LeftBorder;
            }
            // Link target and bookmark name are passed on only along this direct path, not through
            // the special block path.
            if (!string.IsNullOrEmpty(properties.Href))
            {
                elementProperties.Href = properties.Href;
            }
            if (!string.IsNullOrEmpty(properties.Name))
            {
                elementProperties.Name = properties.Name;
            }
        }

        /// <summary>
        /// When a <c>div</c> tag is the parent or other standard block level tags are children combines/updates (using <see cref="Borders"/>, <see cref="Margins"/> and <see cref="Paddings"/>) the properties accordingly
        /// </summary>
        /// <param name="parent">Current CSS properties</param>
        /// <param name="child">New CSS properties</param>
        private static void SpecialUpdateFromParentToChild(HtmlProperties parent, HtmlProperties child)
        {
            // Text-level values are copied as on the direct path, while box sides are left to each
            // box's Update, which receives both tag names.
            OverrideCommonProperties(parent, child);
            child.Margins.Update(parent.Margins, parent.HtmlType, child.HtmlType);
            child.Borders.Update(parent.Borders, parent.HtmlType, child.HtmlType);
            child.Paddings.Update(parent.Paddings, parent.HtmlType, child.HtmlType);
        }

        /// <summary>
        /// Updates CSS proeprties if properties are available in the <paramref name="parent"/> and not available in the <paramref name="child"/>
        /// </summary>
        /// <param name="parent">Source properties</param>
        /// <param name="child">Destination properties</param>
        private static void OverrideCommonProperties(HtmlProperties parent, HtmlProperties child)
        {
            // An empty parent collection is treated as unset, so the child keeps its own inner
            // properties.
            if (parent.InnerProperties.Count > 0)
            {
                child.InnerProperties = parent.InnerProperties;
            }
            // A set parent value overwrites the child's even when the child declares its own;
            // null, and empty strings for text values, count as unset.
            if (parent.TextAlign != null)
            {
                child.TextAlign = parent.TextAlign;
            }
            if (parent.TextIndent != null)
            {
                child.TextIndent = parent.TextIndent;
            }
            if (parent.LineHeight != null)
            {
                child.LineHeight = parent.LineHeight;
            }
            if (parent.FontSize != null)
            {
                child.FontSize = parent.FontSize;
            }
            if (!string.IsNullOrEmpty(parent.Color))
            {
                child.Color = parent.Color;
            }
            if (!string.IsNullOrEmpty(parent.Background))
            {
                child.Background = parent.Background;
            }
            // Only a true flag is passed on, so a parent that is not italic or not bold never
            // clears these flags on the child.
            if (parent.Italic)
            {
                child.Italic = parent.Italic;
            }
            if (parent.Bold)
            {
                child.Bold = parent.Bold;
            }
            if (!string.IsNullOrEmpty(parent.Dir))
            {
                child.Dir = parent.Dir;
            }
            if (!string.IsNullOrEmpty(parent.FontName))
            {
                // Looks up the installed or on-disk font name to get its proper case; when the
                // lookup returns nothing, the parent's name is used as written.
                string fontNameWithProperCase = FontUtils.GetInstalledOrDiskFontName(parent.FontName);

                child.FontName = string.IsNullOrEmpty(fontNameWithProperCase) ? parent.FontName : fontNameWithProperCase;
            }
        }
    }
}
