using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    /// <summary>
    /// RunPr class that inherits from RunProperties.  The original RunProperties limits the number of things
    /// you can do with inheritance (the constructors have all been hidden) and it doesn't have any
    /// of the cloning/copy mechanisms built in.  All of these features are necessary in order to process
    /// styles.  By having our own derived version of this class, we can make it ourselves cloneable, copyable
    /// and stylable.
    /// </summary>
    internal class RunPr : RunProperties, IPropertyCollection
    {
        private WordDocument _document;
        public RunPr() : base()
        {
        }
        /// <summary>
        /// The element is rebuilt from its serialized XML, so the new instance owns its children
        /// and later edits leave runElement untouched. No document is attached, so theme fonts are
        /// not resolved.
        /// </summary>
        public RunPr(OpenXmlElement runElement) : base(runElement.OuterXml)
        {
        }
        public RunPr(WordDocument document)
            :base()
        {
            this._document = document;
        }
        public RunPr(OpenXmlElement runElement, WordDocument document)
            : base(runElement.OuterXml)
        {
            this._document = document;
        }
        /// <summary>
        /// Copies the XML and keeps the same document reference, so theme font lookup still works
        /// on the copy.
        /// </summary>
        public RunPr(RunPr runElement)
            : this(runElement, runElement._document)
        {
        }

        /// <summary>
        /// Only bold, italic, underline, fonts, size, spacing, small caps, caps, color and shading
        /// are taken from the style; highlight and right-to-left are not. The result has no
        /// document attached.
        /// </summary>
        public static RunPr CreateFromStyle(StyleRunProperties source)
        {
            RunProperties runPr = new RunProperties();
            if (null != source.Bold)
            {
                runPr.Bold = (Bold)source.Bold.CloneNode(true);
            }
            if (null != source.Italic)
            {
                runPr.Italic = (Italic)source.Italic.CloneNode(true);
            }
            if (null != source.Underline)
            {
                runPr.Underline = (Underline)source.Underline.CloneNode(true);
            }
            if (null != source.RunFonts)
            {
                runPr.RunFonts = (RunFonts)source.RunFonts.CloneNode(true);
            }
            if (null != source.FontSize)
            {
                runPr.FontSize = (FontSize)source.FontSize.CloneNode(true);
            }
            if (null != source.Spacing)
            {
                runPr.Spacing = (Spacing)source.Spacing.CloneNode(true);
            }
            if (null != source.SmallCaps)
            {
                runPr.SmallCaps = (SmallCaps)source.SmallCaps.CloneNode(true);
            }
            if (null != source.Caps)
            {
                runPr.Caps = (Caps)source.Caps.CloneNode(true);
            }
            if (null != source.Color)
            {
                runPr.Color = (Color)source.Color.CloneNode(true);
            }
            if (null != source.Shading)
            {
                runPr.Shading = (Shading)source.Shading.CloneNode(true);
            }
            // Passing the temporary element through the XML constructor gives a RunPr with its own
            // copy of the cloned children.
            return (new RunPr(runPr));
        }
        /// <summary>
        /// Copy the properties from one RunProperties element to another.  For this to work
        /// properly, the destination is overwritten.  The only way I can imagine UNoverwriting
        /// is to create a third RunProperties element that take the destination first and then
        /// overwrites from there.
        /// </summary>
        /// <param name="destination"></param>
        public void CopyPropertyTo(ref RunPr destination)
        {
            if (null == destination)
            {
                destination = new RunPr(_document);
            }
            this.CopyImpl(destination);
        }

        /// <summary>
        /// Clones each set property so source and destination never share child nodes. Strike and
        /// vertical alignment are not copied.
        /// </summary>
        public void CopyImpl(RunPr destination)
        {
            var source = this;
            // A null document on the source never clears the destination's document.
            if (source._document != null)
                destination._document = source._document;
            if (null != source.Bold)
                destination.Bold = (Bold)source.Bold.CloneNode(true);
            if (null != source.Italic)
                destination.Italic = (Italic)source.Italic.CloneNode(true);
            if (null != source.Underline)
                destination.Underline = (Underline)source.Underline.CloneNode(true);
            if (null != source.RunFonts)
                destination.RunFonts = (RunFonts)source.RunFonts.CloneNode(true);
            if (null != source.FontSize)
                destination.FontSize = (FontSize)source.FontSize.CloneNode(true);
            if (null != source.Spacing)
                destination.Spacing = (Spacing)source.Spacing.CloneNode(true);
            if (null != source.SmallCaps)
                destination.SmallCaps = (SmallCaps)source.SmallCaps.CloneNode(true);
            if (null != source.Caps)
                destination.Caps = (Caps)source.Caps.CloneNode(true);
            if (null != source.Color)
                destination.Color = (Color)source.Color.CloneNode(true);
            if (null != source.Shading)
                destination.Shading = (Shading)source.Shading.CloneNode(true);
            if (null != source.Highlight)
                destination.Highlight = (Highlight)source.Highlight.CloneNode(true);
            if (null != source.RightToLeftText)
                destination.RightToLeftText = (RightToLeftText)source.RightToLeftText.CloneNode(true);
        }

        /// <summary>
        /// Expands the style associated with the _properties runProperties element.  We can safely assume that it has
        /// only one style associated with it.
        /// </summary>
        /// <param name="Parent"></param>
        public void ExpandStyle(WordDocument Parent)
        {
            // The document is set before any early return so later font lookups can use the theme.
            _document = Parent;
            //delete the element that we have been expanding from
            if (null != this.RunStyle)
            {
                //expand the style
                DocXStyle associatedStyle = Parent.Styles.GetStyleByID(this.RunStyle.Val);
                // An unknown style ID leaves RunStyle in place and changes nothing.
                if (null == associatedStyle)
                    return;
                RunPr associatedProperties = associatedStyle.RunProperties;

                //and apply it
                if (null == associatedProperties)
                {
                    this.RunStyle = null;
                    return;
                }
                //merge the style's run properties with our own, our own taking precedence
                RunPr sourceRunPr = new RunPr(Parent);
                associatedProperties.CopyPropertyTo(ref sourceRunPr);
                CopyPropertyTo(ref sourceRunPr);
                sourceRunPr.CopyImpl(this);
                this.RunStyle = null;
            }
        }

        /// <summary>
        /// Absent boolean toggles are written as nothing, and the renderer is left to its defaults.
        /// </summary>
        private void WriteAttributes(RunProperties runPr, XmlWriter pen)
        {
            // font
            IEnumerable<RunFonts> runFonts = runPr.ChildElements.OfType<RunFonts>();
            string fontName = null;

            // When several RunFonts children exist, the last one that yields a name wins.
            foreach (RunFonts rf in runFonts.Reverse())
            {
                fontName = GetFontName(rf);

                if (null != fontName)
                    break;
            }

            if (null == fontName)
            {
                // The font attribute is always written, falling back to the default when no font
                // resolves.
                fontName = LayoutInfo.DefaultFontName;
            }

            pen.WriteAttributeString("font", fontName);
            // RTL
            if (null != runPr.RightToLeftText &&
                (null == runPr.RightToLeftText.Val || runPr.RightToLeftText.Val.Value))
            {
                pen.WriteAttributeString("rtl", "true");
            }

            // Bold
            if (null != runPr.Bold &&
                (null == runPr.Bold.Val || runPr.Bold.Val.Value))
            {
                pen.WriteAttributeString("font-weight", "bold");
            }


            // Italics
            if (null != runPr.Italic && 
                (null==runPr.Italic.Val || runPr.Italic.Val.Value))
            {
                pen.WriteAttributeString("font-style", "italic");
            }

            // Underline
            if ( null != runPr.Underline && null != runPr.Underline.Val)
            {
                // Underline is written only when it has an explicit type; a bare underline element
                // writes nothing.
                pen.WriteAttributeString("underline", runPr.Underline.Val);
            }

            // Strike
            if (null != runPr.Strike)
            {
                pen.WriteAttributeString("strike", runPr.Strike.Val);
            }

            // Font Size
            // For how to convert font size in half points to pt, see https://msdn.microsoft.com/en-us/library/bb126034.aspx
            if (null != runPr.FontSize && null != runPr.FontSize.Val)
            {
                // Size is stored in half points, so a value of 24 is 12 pt before conversion to
                // pixels. Parsing uses the current culture.
                pen.WriteAttributeString("font-size", (float.Parse(runPr.FontSize.Val) * DocXConverterImpl.HALFPOINTS_TO_PX).ToString());
            }

            // Color
            if (null != runPr.Color && null != runPr.Color.Val)
            {
                pen.WriteAttributeString("color", runPr.Color.Val);
            }

            // Highlight
            // if there is a highlight attribute it takes precidence over the shading element
            if (null != runPr.Highlight)
            {
                pen.WriteAttributeString("background", runPr.Highlight.Val.ToString());
            }
            // Shade Color (Shading attribute &  // background)
            else if (null != runPr.Shading && null != runPr.Shading.Val)
            {
                if ((runPr.Shading.Val.Value == ShadingPatternValues.Clear ||
                    runPr.Shading.Val.Value == ShadingPatternValues.Nil) &&
                    null != runPr.Shading.Fill)
                {
                    // "auto" on a clear fill is taken as white; on a solid pattern color below it
                    // is taken as black.
                    string fillValue = runPr.Shading.Fill.Value == "auto" ? "white" : runPr.Shading.Fill.Value;
                    pen.WriteAttributeString("background", fillValue);
                }
                // handle a solid pattern - use only the pattern color
                // and not the fill.
                else if ((runPr.Shading.Val.Value == ShadingPatternValues.Solid) && 
                    (null != runPr.Shading.Color))
                {
                    var colorValue = runPr.Shading.Color.Value == "auto" ? "black" : runPr.Shading.Color.Value;
                    pen.WriteAttributeString("background", colorValue);
                }
                else if (null != runPr.Shading.Color && null != runPr.Shading.Fill)
                {
                    // Other patterns mix the pattern color and the fill into one background color.
                    pen.WriteAttributeString("background", DocXUtils.BlendColors(runPr.Shading) );
                }
           }

            // Vertical Align
            if ( null != runPr.VerticalTextAlignment && null != runPr.VerticalTextAlignment.Val && 
                 runPr.VerticalTextAlignment.Val.Value != VerticalPositionValues.Baseline)
            {
                pen.WriteAttributeString("vertAlign", runPr.VerticalTextAlignment.Val.InnerText);
            }
        }
        public void WriteAttributes(XmlWriter pen)
        {
            this.WriteAttributes(this, pen);
        }

        private string GetFontName(RunFonts fonts)
        {
            // A theme font takes precedence over an explicit ASCII font, but only when a document
            // is available to resolve it.
            if (!string.IsNullOrEmpty(fonts.AsciiTheme) && _document != null)
            {
                return _document.GetThemeFontName(fonts.AsciiTheme.Value);
            }
            else if (!string.IsNullOrEmpty(fonts.Ascii))
            {
                return (string)fonts.Ascii;
            }
            else
            {
                return null;
            }
        }
    }
}
