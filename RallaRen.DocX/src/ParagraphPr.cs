/*
 * Holds one paragraph's Word properties, fills in values from its style and list level, and writes
 * them as attributes of the converter's own XML output. ExpandStyle stacks style, numbering-level
 * and own properties in an empty object through CopyImpl, where later layers overwrite earlier
 * ones, and then copies the result back into this object. WriteAttributes reads whatever this
 * object holds at that moment. It looks at neighbouring paragraphs through Paragraph to collapse
 * vertical gaps, and for list paragraphs it ends by opening a bullet element, so every paragraph
 * attribute has to be written before that point. Tab stops are merged by position rather than
 * replaced.
 */
namespace RallaRen
{
    using System.Xml;
    using System.Text;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using RallaRen.DocumentConversion;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Wordprocessing;
using TabStop = DocumentFormat.OpenXml.Wordprocessing.TabStop;

    using RallaRen.LayoutEngine;

    using Utils = RallaRen.DocumentConversion.Utils;

    /// <summary>
    /// Represents complex paragraph attributes.
    /// </summary>
    internal class ParagraphPr : ParagraphProperties, IPropertyCollection
    {
        /// <summary>
        /// Source of style lookups, list-level lookups and marker run properties. It stays null
        /// with the parameterless and element-only constructors, and so for the result of
        /// CreateFromStyle. ExpandStyle, GetLevelProperty and the numbering part of WriteAttributes
        /// dereference it.
        /// </summary>
        private WordDocument m_document;
        /// <summary>
        /// Run properties of the paragraph's style. Only ExpandStyle sets this, and only when the
        /// style ID resolves; before that it is null.
        /// </summary>
        private RunPr m_runPropsFromStyle;

        public WordDocument Document => m_document;

        #region Constructors

        /// <summary>
        /// Summary description for ParagraphPr. Do not remove. Referenced via reflection.
        /// </summary>
        public ParagraphPr()
        {

        }

        /// <summary>
        /// Empty properties bound to a document, as used for the layers of ExpandStyle.
        /// </summary>
        public ParagraphPr(WordDocument document)
        {
            this.m_document = document;
        }

        /// <summary>
        /// The base constructor parses the element's OuterXml, so this object owns a separate tree
        /// and later edits never reach the source element. The source can be any pPr-shaped
        /// element, such as the paragraph properties stored in a list level.
        /// </summary>
        public ParagraphPr(OpenXmlElement paragraphElement, WordDocument document)
            : base(paragraphElement.OuterXml)
        {
            this.m_document = document;
        }

        /// <summary>
        /// Same parse as above, but with no document, so the methods that need one can't be used on
        /// the result.
        /// </summary>
        public ParagraphPr(OpenXmlElement paragraphElement)
            : base(paragraphElement.OuterXml)
        {
        }

        /// <summary>
        /// Copies a fixed set of formatting parts from a style's paragraph properties into a new
        /// ParagraphPr without a document. Parts not handled below, such as the style ID or the
        /// mark run properties, are not carried over.
        /// </summary>
        public static ParagraphPr CreateFromStyle(StyleParagraphProperties source)
        {
            var destination = new ParagraphProperties();
            // Whole child elements are deep-cloned, so the result shares no nodes with the style.
            if (source.Justification != null)
            {
                destination.Justification = (Justification)source.Justification.CloneNode(true);
            }
            if (source.SpacingBetweenLines != null)
            {
                // Destination was created just above, so its spacing element and each of its
                // attributes start null. Every destSbl null check therefore passes whenever the
                // matching source attribute exists.
                if (destination.SpacingBetweenLines == null)
                {
                    destination.SpacingBetweenLines = new SpacingBetweenLines();
                }
                SpacingBetweenLines sourceSbl = source.SpacingBetweenLines;
                SpacingBetweenLines destSbl = destination.SpacingBetweenLines;
                if ((sourceSbl.After != null) && (destSbl.After == null))
                {
                    destination.SpacingBetweenLines.After = sourceSbl.After;
                }
                if ((sourceSbl.AfterAutoSpacing != null) && (destSbl.AfterAutoSpacing == null))
                {
                    destination.SpacingBetweenLines.AfterAutoSpacing = sourceSbl.AfterAutoSpacing;
                }

                if ((sourceSbl.AfterLines != null) && (destSbl.AfterLines == null))
                {
                    destination.SpacingBetweenLines.AfterLines = sourceSbl.AfterLines;
                }

                if ((sourceSbl.Before != null) && (destSbl.Before == null))
                {
                    destination.SpacingBetweenLines.Before = sourceSbl.Before;
                }

                if ((sourceSbl.BeforeAutoSpacing != null) && (destSbl.BeforeAutoSpacing == null))
                {
                    destination.SpacingBetweenLines.BeforeAutoSpacing = sourceSbl.BeforeAutoSpacing;
                }

                if ((sourceSbl.BeforeLines != null) && (destSbl.BeforeLines == null))
                {
                    destination.SpacingBetweenLines.BeforeLines = sourceSbl.BeforeLines;
                }

                // Line is copied together with its rule. A LineRule that has no Line is left out,
                // so a rule never arrives without a value for it to act on.
                if (sourceSbl.Line != null)
                {
                    destination.SpacingBetweenLines.Line = sourceSbl.Line;
                    if (sourceSbl.LineRule != null)
                    {
                        destination.SpacingBetweenLines.LineRule = sourceSbl.LineRule;
                    }
                }
            }
            if (source.ContextualSpacing != null)
            {
                destination.ContextualSpacing = (ContextualSpacing)source.ContextualSpacing.CloneNode(true);
            }
            if (source.Indentation != null)
            {
                destination.Indentation = (Indentation)source.Indentation.CloneNode(true);
            }
            if (source.TextAlignment != null)
            {
                destination.TextAlignment = (TextAlignment)source.TextAlignment.CloneNode(true);
            }
            if (source.ParagraphBorders != null)
            {
                destination.ParagraphBorders = (ParagraphBorders)source.ParagraphBorders.CloneNode(true);
            }
            if (source.Shading != null)
            {
                destination.Shading = (Shading)source.Shading.CloneNode(true);
            }
            if (source.PageBreakBefore != null)
            {
                destination.PageBreakBefore = (PageBreakBefore)source.PageBreakBefore.CloneNode(true);
            }
            if (source.NumberingProperties != null)
            {
                destination.NumberingProperties = (NumberingProperties)source.NumberingProperties.CloneNode(true);
            }
            if (source.BiDi != null)
            {
                destination.BiDi = (BiDi)source.BiDi.CloneNode(true);
            }

            // Tab stops go through the same position-based merge that CopyImpl uses.
            CopyTabStops(destination, source.Tabs);

            // The ParagraphPr(OpenXmlElement) constructor parses destination's XML again, so the
            // returned object holds its own tree and has no document.
            return new ParagraphPr(destination);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the <see cref="DocumentFormat.OpenXml.Wordprocessing.Paragraph"/>
        /// associated with these paragraph properties.
        /// </summary>
        /// <remarks>
        /// This is not required by this class. However, when available it will allow to calculate
        /// several missing attributes that depend on neighboring paragraphs.This handles the fact
        /// that, in docx, spacing between paragraphs is defined in several places and behaves in a 
        /// surprising way, for instance margins between two neighboring paragraph in some cases is
        /// max of bottom margin of the first and top margin of the second, and not their sum.
        /// </remarks>
        public Paragraph Paragraph { get; set; }

        /// <summary>
        /// Gets the run properties defined in the style for this <see cref="ParagraphPr"/>.
        /// </summary>
        /// <remarks>
        /// Contrary to <see cref="ExpandStyle"/>, CascadeRunProperties() will operate on
        /// combined runProperties without applying numbering settings
        /// </remarks>
        public RunPr RunPropertiesFromStyle => m_runPropsFromStyle;

        #endregion Properties

        #region Methods
        /// <summary>
        /// Copies the property content to a target ParagraphProperties object.
        /// </summary>
        /// <param name="destination">The target ParagraphProperties object the properties will be copied to.</param>
        public void CopyPropertyTo(ref ParagraphPr destination)
        {
            // A null target is replaced by a fresh instance that has no document, and the caller
            // sees it through ref.
            if (destination == null)
            {
                destination = new ParagraphPr();
            }
            // Source values overwrite the target's; see CopyImpl.
            CopyImpl(destination);
        }

        /// <summary>
        /// Helper method.
        /// </summary>
        /// <param name="destination">The target ParagraphProperties object the properties will be copied to.</param>
        public void CopyImpl(ParagraphPr destination)
        {
            // Overlays this object onto destination. Each part present here overwrites the
            // destination's, and each part absent here leaves the destination's value untouched.
            // ExpandStyle relies on this to stack its layers.
            ParagraphPr source = this;

            if (source.Justification != null)
            {
                destination.Justification = (Justification)source.Justification.CloneNode(true);
            }
            // Spacing is merged attribute by attribute. A source that sets only After keeps the
            // destination's Before, Line and the rest.
            if (source.SpacingBetweenLines != null)
            {
                if (destination.SpacingBetweenLines == null)
                {
                    destination.SpacingBetweenLines = new SpacingBetweenLines();
                }
                SpacingBetweenLines sourceSbl = source.SpacingBetweenLines;
                if (sourceSbl.After != null)
                {
                    destination.SpacingBetweenLines.After = sourceSbl.After;
                }
                if (sourceSbl.AfterAutoSpacing != null)
                {
                    destination.SpacingBetweenLines.AfterAutoSpacing = sourceSbl.AfterAutoSpacing;
                }

                if (sourceSbl.AfterLines != null)
                {
                    destination.SpacingBetweenLines.AfterLines = sourceSbl.AfterLines;
                }

                if (sourceSbl.Before != null)
                {
                    destination.SpacingBetweenLines.Before = sourceSbl.Before;
                }

                if (sourceSbl.BeforeAutoSpacing != null)
                {
                    destination.SpacingBetweenLines.BeforeAutoSpacing = sourceSbl.BeforeAutoSpacing;
                }

                if (sourceSbl.BeforeLines != null)
                {
                    destination.SpacingBetweenLines.BeforeLines = sourceSbl.BeforeLines;
                }

                // As in CreateFromStyle, LineRule travels only together with a Line.
                if (sourceSbl.Line != null)
                {
                    destination.SpacingBetweenLines.Line = sourceSbl.Line;
                    if (sourceSbl.LineRule != null)
                    {
                        destination.SpacingBetweenLines.LineRule = sourceSbl.LineRule;
                    }
                }
            }
            if (source.ContextualSpacing != null)
            {
                destination.ContextualSpacing = (ContextualSpacing)source.ContextualSpacing.CloneNode(true);
            }
            // A destination without indentation receives a full clone. Otherwise only Left, Right,
            // FirstLine and Hanging are merged, and any other indentation attribute keeps the
            // destination's value.
            if (source.Indentation != null)
            {
                if (destination.Indentation == null)
                {
                    destination.Indentation = (Indentation)source.Indentation.CloneNode(true);
                }
                else
                {
                    if (source.Indentation.Left != null)
                    {
                        destination.Indentation.Left = (StringValue)(source.Indentation.Left).Clone();
                    }
                    if (source.Indentation.Right != null)
                    {
                        destination.Indentation.Right = (StringValue)source.Indentation.Right.Clone();
                    }

                    // FirstLine and Hanging exclude each other, so setting one clears the other.
                    // If the source carries both, FirstLine is set and then cleared by the Hanging
                    // step. Example: source FirstLine 200 and Hanging 300 merged into a
                    // destination with FirstLine 100 leaves Hanging 300 and no FirstLine.
                    if (source.Indentation.FirstLine != null)
                    {
                        destination.Indentation.FirstLine = (StringValue)source.Indentation.FirstLine.Clone();
                        destination.Indentation.Hanging = null;
                    }
                    if (source.Indentation.Hanging != null)
                    {
                        destination.Indentation.Hanging = (StringValue)source.Indentation.Hanging.Clone();
                        destination.Indentation.FirstLine = null;
                    }
                }
            }
            if (source.TextAlignment != null)
            {
                destination.TextAlignment = (TextAlignment)source.TextAlignment.CloneNode(true);
            }
            if (source.ParagraphBorders != null)
            {
                destination.ParagraphBorders = (ParagraphBorders)source.ParagraphBorders.CloneNode(true);
            }
            if (source.Shading != null)
            {
                destination.Shading = (Shading)source.Shading.CloneNode(true);
            }
            if (source.PageBreakBefore != null)
            {
                destination.PageBreakBefore = (PageBreakBefore)source.PageBreakBefore.CloneNode(true);
            }
            if (source.NumberingProperties != null)
            {
                destination.NumberingProperties = (NumberingProperties)source.NumberingProperties.CloneNode(true);
            }
            if (source.BiDi != null)
            {
                destination.BiDi = (BiDi)source.BiDi.CloneNode(true);
            }

            // Tab stops are merged instead of replaced, keeping destination stops at positions the
            // source doesn't define.
            CopyTabStops(destination, source.Tabs);
        }

        /// <summary>
        /// Writes the paragraph properties as attributes to an xml text
        /// </summary>
        /// <param name="pen">An xml text where the attributes should be written to</param>
        public void WriteAttributes(XmlWriter pen)
        {
            // Writes onto the element the caller already opened in pen. Because
            // WriteSpacingAttribute runs further down and throws without it, Paragraph must be set
            // before calling this.
            WriteHeadingAttribute(pen);

            if (BiDi != null)
            {
                // A bidi element with no Val counts as on, as OOXML on/off elements do. An
                // explicit false writes nothing rather than "false".
                if (BiDi.Val == null || BiDi.Val.Value)
                {
                    pen.WriteAttributeString("bidi", "true");
                }
            }

            if (Justification != null)
            {
                string textAlignValue = DocXUtils.GetTextAlignFromJustification(Justification.Val);
                pen.WriteAttributeString("text-align", textAlignValue);
            }

            // The paragraph mark's own font size takes precedence over the style's run font size.
            // FontSize Val is in half-points, and HALFPOINTS_TO_PX scales it.
            if (ParagraphMarkRunProperties != null && ParagraphMarkRunProperties.GetFirstChild<FontSize>() != null)
            {
                pen.WriteAttributeString("font-size", (float.Parse(ParagraphMarkRunProperties.GetFirstChild<FontSize>().Val) * DocXConverterImpl.HALFPOINTS_TO_PX).ToString());
            }
            else if (RunPropertiesFromStyle != null && RunPropertiesFromStyle.GetFirstChild<FontSize>() != null)
            {
                pen.WriteAttributeString("font-size", (float.Parse(RunPropertiesFromStyle.GetFirstChild<FontSize>().Val) * DocXConverterImpl.HALFPOINTS_TO_PX).ToString());
            }

            WriteSpacingAttribute(pen);

            WriteIndentationAttribute(pen);


            if (TextAlignment != null)
            {
                // The attribute name is the element's local name, textAlignment, and the value is
                // the string form of the enum.
                pen.WriteAttributeString(TextAlignment.LocalName, TextAlignment.Val.ToString());
            }

            WriteBordersAttribute(pen);

            WriteBackgroundAttribute(pen);

            // Each stop is written as "position:type:leader;". Example: a centered stop with a dot
            // leader gives "<position>:c:.;", where the position is scaled by TWIPS_TO_PX.
            if (Tabs != null && Tabs.HasChildren)
            {
                var tabStops = new StringBuilder();
                foreach (var item in Tabs.ChildElements)
                {
                    var tabStop = item as TabStop;
                    if (tabStop != null)
                    {
                        // The cast applies to the ReplacePT result before the multiplication, so
                        // the position is truncated to whole twips before scaling.
                        var position = (int)DocXUtils.ReplacePT(tabStop.Position) * DocXConverterImpl.TWIPS_TO_PX;
                        string tabStopType = ParseTabStopType(tabStop.Val);
                        string tabStopPattern = ParseTabStopPattern(tabStop.Leader);
                        tabStops.AppendFormat("{0}:{1}:{2};", position, tabStopType, tabStopPattern);
                    }
                }
                pen.WriteAttributeString("tab-stops", tabStops.ToString());
            }

            if (NumberingProperties != null)
            {
                // The level is resolved from the paragraph's own numId and ilvl. A null result (no
                // numId, or no level found) writes neither list attributes nor the bullet element.
                var numberingProperties = GetLevelProperty(NumberingProperties);
                if (numberingProperties != null)
                {
                    string numberType = string.Empty;
                    string numberingListType = string.Empty;
                    // List attributes are written only when the level has a number format. Without
                    // one, the bullet and text elements below are still emitted.
                    if (numberingProperties.NumberingFormat != null)
                    {
                        if (numberingProperties.NumberingFormat.Val == NumberFormatValues.Bullet)
                        {
                            numberType = "bullet";
                            numberingListType = "bulleted";
                        }
                        else
                        {
                            numberType = numberingProperties.NumberingFormat.Val;
                            numberingListType = "numbered";
                        }
                        if (numberingProperties != null)
                        {
                            // Numbering starts at 1 by default, so only other starts are written.
                            // Example: a start value of 3 gives list-start-number="3".
                            if (numberingProperties.StartNumberingValue != null && numberingProperties.StartNumberingValue.Val != null && numberingProperties.StartNumberingValue.Val.HasValue && (int)numberingProperties.StartNumberingValue.Val != 1)
                            {
                                pen.WriteAttributeString("list-start-number", numberingProperties.StartNumberingValue.Val);
                            }

                            // Level 0 is the default and is omitted; deeper levels write their
                            // index.
                            if (numberingProperties.LevelIndex != null && numberingProperties.LevelIndex.HasValue && (int)numberingProperties.LevelIndex > 0)
                            {
                                pen.WriteAttributeString("list-level", numberingProperties.LevelIndex);
                            }

                            // The level text is sanitized and stored back into the returned
                            // level's LevelText before being written. The bullet branch further
                            // down writes this same stored value as the marker text.
                            numberingProperties.LevelText.Val.Value = Utils.Sanitize(numberingProperties.LevelText.Val.Value, InputFormat.DocX, Utils.SanitizeType.FullOOXml);
                            pen.WriteAttributeString("list-leveltext", numberingProperties.LevelText.Val.Value);

                            if (!string.IsNullOrEmpty(numberType))
                            {
                                pen.WriteAttributeString("list-format", numberType);
                            }


                            if (!string.IsNullOrEmpty(numberingListType))
                            {
                                pen.WriteAttributeString("list-type", numberingListType);
                            }
                            // When the level is not marked as legal numbering (isLgl), the formats
                            // of all lower levels are written. Example: at level 2, with level 0
                            // decimal and level 1 lowerLetter, the loop builds
                            // ":decimal:lowerLetter". At level 0 the loop doesn't run and the
                            // attribute is written empty.
                            if (numberingProperties.ChildElements.OfType<IsLegalNumberingStyle>().FirstOrDefault() == null)
                            {
                                var listLowerLevelFormat = "";
                                for (int i = 0; i < (int)numberingProperties.LevelIndex; i++)
                                {
                                    // Each lower level is looked up under the paragraph's own
                                    // numId, and the level number is passed as text.
                                    var lvl = m_document.ListHandler.GetLevelProperty(NumberingProperties.NumberingId.Val, i.ToString());
                                    listLowerLevelFormat += ":" + lvl.NumberingFormat?.Val;
                                }
                                if (listLowerLevelFormat.Length > 0)
                                {
                                    // Drops the leading colon that the loop puts before the first
                                    // entry.
                                    listLowerLevelFormat = listLowerLevelFormat.Substring(1);
                                }
                                pen.WriteAttributeString("list-lowerlevelformat", listLowerLevelFormat);
                            }

                            if (NumberingProperties.NumberingId != null && NumberingProperties.NumberingId.Val != null && NumberingProperties.NumberingId.Val.HasValue)
                            {
                                pen.WriteAttributeString("list-numid", NumberingProperties.NumberingId.Val.Value.ToString());
                            }
                        }
                    }

                    // Everything after this point goes into child elements. The text element keeps
                    // whitespace through xml:space="preserve", for instance when the level text is
                    // only spaces.
                    pen.WriteStartElement("bullet");
                    pen.WriteStartElement("text");
                    pen.WriteAttributeString("xml", "space", "", "preserve");

                    // The heading attribute is repeated on the marker's text element, so the
                    // marker carries the same heading level as its paragraph.
                    WriteHeadingAttribute(pen);

                    var paragraphStyle = numberingProperties.GetFirstChild<ParagraphStyleIdInLevel>();
                    if (paragraphStyle != null && paragraphStyle.Val != null)
                    {
                        // When the level names a paragraph style, that style's run properties
                        // format the marker. The level's symbol font replaces RunFonts on a copy
                        // of them, so the style itself keeps its own fonts.
                        DocXStyle docXStyle = m_document.Styles.GetStyleByName(paragraphStyle.Val.Value);
                        if (docXStyle != null && docXStyle.RunProperties != null)
                        {
                            // RunPr is built from the style's run properties, so replacing
                            // RunFonts on it leaves the style's own fonts alone.
                            var pr = new RunPr(docXStyle.RunProperties, this.Document);                            
                            if (numberingProperties.NumberingSymbolRunProperties != null && numberingProperties.NumberingSymbolRunProperties.RunFonts != null)
                            {
                                pr.RunFonts = (RunFonts)numberingProperties.NumberingSymbolRunProperties.RunFonts.CloneNode(true);
                            }

                            pr.WriteAttributes(pen);
                        }
                    }
                    else
                    {
                        // With no paragraph style on the level, only the marker's ASCII font is
                        // written. It falls back to LayoutInfo.DefaultFontName when that name is
                        // missing or empty. A level without symbol run properties writes no font
                        // at all.
                        var nsrp = numberingProperties.GetFirstChild<NumberingSymbolRunProperties>();
                        if (nsrp != null)
                        {
                            var rf = nsrp.GetFirstChild<RunFonts>();
                            if (rf != null && rf.Ascii != null && !String.IsNullOrEmpty(rf.Ascii.Value))
                            {
                                pen.WriteAttributeString("font", rf.Ascii.Value);
                            }
                            else
                            {
                                pen.WriteAttributeString("font", LayoutInfo.DefaultFontName);
                            }
                        }
                    }

                    // Only bullet levels put their level text into the element. Numbered levels
                    // leave it empty, and their pattern appears only in list-leveltext.
                    if (numberingProperties.NumberingFormat != null && numberingProperties.NumberingFormat.Val == NumberFormatValues.Bullet)
                    {
                        pen.WriteString(numberingProperties.LevelText.Val);
                    }

                    // Closes text and then bullet, leaving the caller's paragraph element open.
                    pen.WriteEndElement();
                    pen.WriteEndElement();
                }
            }
        }

        private string ParseTabStopPattern(EnumValue<TabStopLeaderCharValues> enumValue)
        {
            // Maps a tab leader to the single character that fills the gap. A missing leader and
            // None both give a space, and unhandled leaders are logged and also fall back to a
            // space.
            if (enumValue == null)
            {
                return " ";
            }

            var value = enumValue.Value;
            switch (value)
            {
                case TabStopLeaderCharValues.None: return " ";
                case TabStopLeaderCharValues.Dot: return ".";
                case TabStopLeaderCharValues.Hyphen: return "-";
                case TabStopLeaderCharValues.Underscore: return "_";
                case TabStopLeaderCharValues.Heavy: return "─";
                case TabStopLeaderCharValues.MiddleDot: return "·";
                default:
                    Logger.Warn("Unsupported tab pattern:" + value + ". Defaulting to spaces.");
                    return " ";
            }
        }

        private string ParseTabStopType(EnumValue<TabStopValues> enumValue)
        {
            // Maps a tab type to l, c or r. A missing type gives left. Other types, such as
            // decimal, bar or clear, are logged and written as left.
            if (enumValue == null)
            {
                return "l";
            }

            TabStopValues value = enumValue.Value;
            switch (value)
            {
                case TabStopValues.Left: return "l";
                case TabStopValues.Center: return "c";
                case TabStopValues.Right: return "r";
                default:
                    Logger.Warn("Unsupported tab stop type :" + value + ". Defaulting to Left.");
                    return "l";
            }
        }

        private void WriteBackgroundAttribute(XmlWriter pen)
        {
            // The first rule that matches writes and returns. Clear and Nil patterns show only the
            // fill, so the fill is used and "auto" becomes white. Solid shows only the pattern
            // color, so that color is used and "auto" becomes black. Example: Clear with fill
            // FFFF00 writes background FFFF00.
            if (Shading != null)
            {
                // Val is read without a null check, so a shading element reaching this point needs
                // a pattern value.
                if ((Shading.Val.Value == ShadingPatternValues.Clear) ||
                    (Shading.Val.Value == ShadingPatternValues.Nil))
                {
                    if (Shading.Fill != null)
                    {
                        var background = Shading.Fill.Value == "auto" ? "white" : Shading.Fill.Value;
                        pen.WriteAttributeString("background", background);
                        return;
                    }
                }
                if (Shading.Val.Value == ShadingPatternValues.Solid)
                {
                    if (Shading.Color != null)
                    {
                        var background = Shading.Color.Value == "auto" ? "black" : Shading.Color.Value;
                        pen.WriteAttributeString("background", background);
                        return;
                    }
                }
                // Other patterns blend pattern color and fill. A Clear shading without Fill, or a
                // Solid shading without Color, also ends up here and writes nothing unless both
                // colors are present.
                if ((Shading.Color != null) && (Shading.Fill != null))
                {
                    pen.WriteAttributeString("background", DocXUtils.BlendColors(Shading));
                }
            }
        }

        private void WriteBordersAttribute(XmlWriter pen)
        {
            if (ParagraphBorders != null)
            {
                if (ParagraphBorders.TopBorder != null)
                {
                    if (ParagraphBorders.TopBorder != null && ParagraphBorders.TopBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-top-color", ParagraphBorders.TopBorder.Color.Value);
                    }
                    if (ParagraphBorders.TopBorder != null && ParagraphBorders.TopBorder.Size != null)
                    {
                        // Border sz is in eighths of a point, and at 96 px per inch a point is 4/3
                        // px, so the width in px is sz / 8 * 4/3 = sz / 6. Example: sz 12 (1.5 pt)
                        // writes border-top-width "2".
                        pen.WriteAttributeString("border-top-width", (ParagraphBorders.TopBorder.Size.Value / 6.0).ToString());
                    }
                }
                if (ParagraphBorders.BottomBorder != null)
                {
                    if (ParagraphBorders.BottomBorder != null && ParagraphBorders.BottomBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-bottom-color", ParagraphBorders.BottomBorder.Color.Value);
                    }
                    if (ParagraphBorders.BottomBorder != null && ParagraphBorders.BottomBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-bottom-width", (ParagraphBorders.BottomBorder.Size.Value / 6.0).ToString());
                    }
                }
                if (ParagraphBorders.LeftBorder != null)
                {
                    if (ParagraphBorders.LeftBorder != null && ParagraphBorders.LeftBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-left-color", ParagraphBorders.LeftBorder.Color.Value);
                    }
                    if (ParagraphBorders.LeftBorder != null && ParagraphBorders.LeftBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-left-width", (ParagraphBorders.LeftBorder.Size.Value / 6.0).ToString());
                    }
                }
                if (ParagraphBorders.RightBorder != null)
                {
                    if (ParagraphBorders.RightBorder != null && ParagraphBorders.RightBorder.Color != null)
                    {
                        pen.WriteAttributeString("border-right-color", ParagraphBorders.RightBorder.Color.Value);
                    }
                    if (ParagraphBorders.RightBorder != null && ParagraphBorders.RightBorder.Size != null)
                    {
                        pen.WriteAttributeString("border-right-width", (ParagraphBorders.RightBorder.Size.Value / 6.0).ToString());
                    }
                }
                // Written whenever a borders element exists, even if it defines no side.
                pen.WriteAttributeString("border-collapse-behavior", "true");
            }
        }

        private void WriteIndentationAttribute(XmlWriter pen)
        {
            // For list paragraphs, the level's indentation is folded into this paragraph's own
            // Indentation before it is written. The change is stored in this object, not only in
            // the output.
            float leftIndent = 0;
            float hangingIndent = 0;
            try
            {
                if (NumberingProperties != null && GetLevelProperty(NumberingProperties) != null)
                {
                    PreviousParagraphProperties previousParagraphProperties = GetLevelProperty(NumberingProperties).PreviousParagraphProperties;
                    if (previousParagraphProperties != null && previousParagraphProperties.Indentation != null)
                    {
                        string leftIndentString = previousParagraphProperties.Indentation.Left?.Value;
                        if (!string.IsNullOrEmpty(leftIndentString))
                        {
                            // A value that can't be parsed leaves 0, and a left indent of 0 skips
                            // the whole adjustment below.
                            float.TryParse(leftIndentString, out leftIndent);
                        }

                        string hangingIndentString = previousParagraphProperties.Indentation.Hanging;
                        if (!string.IsNullOrEmpty(hangingIndentString))
                        {
                            float.TryParse(hangingIndentString, out hangingIndent);
                        }
                    }

                    if (leftIndent > 0)
                    {
                        bool leftIndentationSet = true;
                        bool hangingIndentationSet = true;
                        if (Indentation == null)
                        {
                            Indentation = new Indentation();
                            leftIndentationSet = false;
                        }
                        if (Indentation.Left == null)
                        {
                            Indentation.Left = new StringValue();
                            leftIndentationSet = false;
                        }
                        if (Indentation.Hanging == null)
                        {
                            Indentation.Hanging = new StringValue();
                            hangingIndentationSet = false;
                        }

                        float leftIndentValue;
                        if (!float.TryParse(Indentation.Left.Value, out leftIndentValue))
                        {
                            leftIndentationSet = false;
                        }

                        // The paragraph's own Left counts only when it parses as a number, and the
                        // level's hanging indent is subtracted either way. Example: level Left 720
                        // and Hanging 360 on a paragraph without indentation gives Left "360" and
                        // Hanging "360". With an own Left of 1000 the result is 640.
                        Indentation.Left.Value = ((leftIndentationSet ? leftIndentValue : leftIndent) - hangingIndent).ToString();

                        // An existing own Hanging is kept; otherwise the level's hanging indent is
                        // used.
                        Indentation.Hanging.Value = hangingIndentationSet ? Indentation.Hanging.Value : hangingIndent.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure during the adjustment is reported, and the method still writes
                // whatever Indentation holds at that point.
                ErrorHandler.ReportError(ex);
            }
            // FirstLine takes precedence over Hanging. A hanging indent is written as a negative
            // first-line indent, so Hanging 360 gives first-line-indent = -360 * TWIPS_TO_PX.
            if (Indentation != null)
            {
                if (Indentation.Left != null)
                {
                    pen.WriteAttributeString("margin-left", (float.Parse(DocXUtils.ReplacePT(Indentation.Left.Value)) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                if (Indentation.Right != null)
                {
                    pen.WriteAttributeString("margin-right", (float.Parse(DocXUtils.ReplacePT(Indentation.Right.Value)) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                if (Indentation.FirstLine != null)
                {
                    pen.WriteAttributeString("first-line-indent", (float.Parse(DocXUtils.ReplacePT(Indentation.FirstLine.Value)) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                else if (Indentation.Hanging != null)
                {
                    pen.WriteAttributeString("first-line-indent", (-float.Parse(DocXUtils.ReplacePT(Indentation.Hanging.Value)) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
            }
        }

        private void WriteSpacingAttribute(XmlWriter pen)
        {
            // Finding the neighbouring paragraphs needs the document paragraph. WriteAttributes
            // always calls this method, so that method fails too when Paragraph is unset.
            if (Paragraph == null)
            {
                throw new InvalidOperationException("An attempt to call WriteSpacingAttribute for paragraph properties without an associated paragraph was made");
            }

            if (SpacingBetweenLines != null)
            {
                var spacingBefore = SpacingBetweenLines.Before == null
                    ? 0
                    : Convert.ToSingle(DocXUtils.ReplacePT(SpacingBetweenLines.Before.Value));
                var spacingAfter = SpacingBetweenLines.After == null
                    ? 0
                    : Convert.ToSingle(DocXUtils.ReplacePT(SpacingBetweenLines.After.Value));
                // The gap to a preceding paragraph is already that paragraph's margin-bottom.
                // Margin-top therefore survives only on a first paragraph or one that follows a
                // non-paragraph sibling, such as a table.
                var previousParagraph = Paragraph.PreviousSibling() as Paragraph;
                if (previousParagraph != null)
                {
                    spacingBefore = 0;
                }

                // With no following paragraph, the paragraph's own After is kept as it is.
                var nextParagraph = Paragraph.NextSibling() as Paragraph;
                if (nextParagraph != null)
                {
                    // The next paragraph must carry its ParagraphPr as an annotation, because the
                    // helpers below dereference it.
                    var nextProperties = nextParagraph.Annotation<ParagraphPr>();
                    spacingAfter = GetSpacingBetweenParagraphs(this, nextProperties);
                    // Contextual spacing drops the space between paragraphs of the same style.
                    // Example: this After 200, next Before 100, both contextual, same style: max
                    // 200, then -100 and -200 gives -100, clamped to 0. If only the next paragraph
                    // is contextual: 200 - 100 = 100. Two paragraphs that both lack a style ID
                    // compare as equal here.
                    if (GetContextualSpacing(nextProperties) && GetParagraphStyleId(nextProperties) == GetParagraphStyleId(this))
                    {
                        spacingAfter -= GetSpacingBefore(nextProperties);
                    }

                    if (GetContextualSpacing(this) && GetParagraphStyleId(nextProperties) == GetParagraphStyleId(this))
                    {
                        spacingAfter -= GetSpacingAfter(this);
                    }
                    spacingAfter = Math.Max(spacingAfter, 0);
                }

                // A zero or negative gap writes no margin attribute at all.
                if (spacingBefore > 0)
                {
                    pen.WriteAttributeString("margin-top", (spacingBefore * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                if (spacingAfter > 0)
                {
                    pen.WriteAttributeString("margin-bottom", (spacingAfter * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                if (SpacingBetweenLines.Line != null)
                {
                    // For auto or missing rules, Line counts 240ths of a line, so 360 means 1.5
                    // lines and is scaled by PERCENTAGE_COEF. Exact and atLeast rules store twips,
                    // which TWIPS_TO_PX scales.
                    if (SpacingBetweenLines.LineRule == null || SpacingBetweenLines.LineRule.HasValue && SpacingBetweenLines.LineRule == LineSpacingRuleValues.Auto)
                    {
                        pen.WriteAttributeString("line-spacing", (float.Parse(DocXUtils.ReplacePT(SpacingBetweenLines.Line.Value)) * DocXConverterImpl.PERCENTAGE_COEF).ToString());

                    }
                    else
                    {
                        pen.WriteAttributeString("line-spacing", (float.Parse(DocXUtils.ReplacePT(SpacingBetweenLines.Line.Value)) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    }
                }
                // The rule is written alongside line-spacing, so the output shows which of the two
                // scalings was used.
                if (SpacingBetweenLines.LineRule != null)
                {
                    pen.WriteAttributeString("line-spacing-rule", (SpacingBetweenLines.LineRule).ToString());
                }
            }
            // Only an explicit true Val counts here. The group is the style ID, or empty when
            // there is none, so all contextual paragraphs without a style share one group.
            if (ContextualSpacing != null && (ContextualSpacing.Val != null) && ContextualSpacing.Val.Value)
            {
                pen.WriteAttributeString("spacing-collapse-behavior", "true");
                pen.WriteAttributeString("spacing-collapse-group", (ParagraphStyleId != null) && (ParagraphStyleId.Val != null) ? ParagraphStyleId.Val.Value : "");
            }
        }

        private static bool GetContextualSpacing(ParagraphPr properties)
        {
            // A missing element counts as off; otherwise DocXUtils.GetOnOffValue reads it.
            return ((properties.ContextualSpacing != null) && DocXUtils.GetOnOffValue(properties.ContextualSpacing));
        }

        private static string GetParagraphStyleId(ParagraphPr properties)
        {
            // Returns null when there is no style ID, which the spacing comparisons treat as a
            // style ID of its own.
            if ((properties.ParagraphStyleId == null) || (properties.ParagraphStyleId.Val == null))
            {
                return null;
            }

            return properties.ParagraphStyleId.Val.Value;
        }

        private static float GetSpacingBefore(ParagraphPr properties)
        {
            // A missing spacing element or Before attribute reads as 0.
            return ((properties.SpacingBetweenLines != null) && (properties.SpacingBetweenLines.Before != null)) ? Convert.ToSingle(DocXUtils.ReplacePT(properties.SpacingBetweenLines.Before)) : 0.0f;
        }

        private static float GetSpacingAfter(ParagraphPr properties)
        {
            // A missing spacing element or After attribute reads as 0.
            return ((properties.SpacingBetweenLines != null) && (properties.SpacingBetweenLines.After != null)) ? Convert.ToSingle(DocXUtils.ReplacePT(properties.SpacingBetweenLines.After)) : 0.0f;
        }

        private static float GetSpacingBetweenParagraphs(ParagraphPr first, ParagraphPr second)
        {
            // A vertical margin (margin-top, margin-bottom) between two block elements is the maximum of the
            // bottom margin of the upper block and the top margin of the lower block
            return Math.Max(GetSpacingAfter(first), GetSpacingBefore(second));
        }

        private void WriteHeadingAttribute(XmlWriter pen)
        {
            int result;
            // Matches only style IDs of the form "Heading" followed by exactly one digit. Example:
            // "Heading3" writes heading="3", while "Heading10" (length 9) and "HeadingA" write
            // nothing.
            if ((ParagraphStyleId != null) && (ParagraphStyleId.Val.InnerText.StartsWith("Heading")) && (ParagraphStyleId.Val.InnerText.Length == "Heading".Length + 1) && (int.TryParse(ParagraphStyleId.Val.InnerText.Substring("Heading".Length, 1), out result)))
            {
                pen.WriteAttributeString("heading", result.ToString());
            }
        }

        public void WriteMarkRunProperties(XmlWriter pen)
        {
            // ParagraphMarkRunProperties must not be null. The presence of a Bold, Italic or other
            // element is enough to write its attribute, whatever its Val.
            if (ParagraphMarkRunProperties.GetFirstChild<Bold>() != null)
            {
                pen.WriteAttributeString("font-weight", "bold");
            }
            if (ParagraphMarkRunProperties.GetFirstChild<Italic>() != null)
            {
                pen.WriteAttributeString("font-style", "italic");
            }
            if (ParagraphMarkRunProperties.GetFirstChild<Underline>() != null)
            {
                pen.WriteAttributeString("underline", ParagraphMarkRunProperties.GetFirstChild<Underline>().Val);
            }
            if (ParagraphMarkRunProperties.GetFirstChild<FontSize>() != null)
            {
                pen.WriteAttributeString("font-size", (float.Parse(ParagraphMarkRunProperties.GetFirstChild<FontSize>().Val) * DocXConverterImpl.HALFPOINTS_TO_PX).ToString());
            }
            if (ParagraphMarkRunProperties.GetFirstChild<Color>() != null)
            {
                pen.WriteAttributeString("color", ParagraphMarkRunProperties.GetFirstChild<Color>().Val);
            }
            if (ParagraphMarkRunProperties.GetFirstChild<Highlight>() != null)
            {
                pen.WriteAttributeString("background-color", (ParagraphMarkRunProperties.GetFirstChild<Highlight>().Val).ToString());
            }
        }

        /// <summary>
        /// Applies all properties defined in style with given ID to the current paragraph properties.
        /// </summary>
        public void ExpandStyle()
        {
            // Collects the layers in an empty object, lowest precedence first. Because CopyImpl
            // overwrites, the order is: the style's numbering level, then the style, then the
            // paragraph's own numbering level, then the paragraph's own properties.
            ParagraphPr expanded = new ParagraphPr();

            string paragraphStyleId = null;
            if (ParagraphStyleId == null || string.IsNullOrEmpty(ParagraphStyleId.Val))
            {
                // A missing or empty style ID falls back to "Normal", so paragraphs without a
                // style still inherit from the style with that ID when the document defines it.
                paragraphStyleId = "Normal";
            }
            else
            {
                paragraphStyleId = ParagraphStyleId.Val;
            }

            if (!string.IsNullOrEmpty(paragraphStyleId))
            {
                DocXStyle style = m_document.Styles.GetStyleByID(paragraphStyleId);
                // When the style isn't found, no style layers are added and RunPropertiesFromStyle
                // stays as it was.
                if (style != null)
                {
                    ParagraphPr currentProp = style.ParagraphProperties;

                    if (currentProp != null)
                    {
                        if (currentProp.NumberingProperties != null)
                        {
                            // A style's own numbering contributes its level's paragraph properties
                            // below the style's own ones. A missing ilvl or numId is read as "0".
                            string numLevelIndex = "0";
                            if (currentProp.NumberingProperties.NumberingLevelReference != null && currentProp.NumberingProperties.NumberingLevelReference.Val != null && currentProp.NumberingProperties.NumberingLevelReference.Val.HasValue)
                            {
                                numLevelIndex = currentProp.NumberingProperties.NumberingLevelReference.Val.Value.ToString();
                            }

                            string numId = "0";
                            if (currentProp.NumberingProperties.NumberingId != null && currentProp.NumberingProperties.NumberingId.Val != null && currentProp.NumberingProperties.NumberingId.Val.HasValue)
                            {
                                numId = currentProp.NumberingProperties.NumberingId.Val.Value.ToString();
                            }

                            Level currentLevelProp = null;
                            // The list handler is null-checked here, but GetLevelProperty below
                            // does not check it.
                            if (m_document.ListHandler != null)
                            {
                                currentLevelProp = m_document.ListHandler.GetLevelProperty(numId, numLevelIndex);
                            }

                            if (currentLevelProp != null && currentLevelProp.PreviousParagraphProperties != null)
                            {
                                ParagraphPr currentParPr = new ParagraphPr(currentLevelProp.PreviousParagraphProperties, m_document);
                                currentParPr.CopyPropertyTo(ref expanded);
                            }
                        }

                        // Copied after the style's numbering level, so the style's own values take
                        // precedence over it.
                        currentProp.CopyPropertyTo(ref expanded);
                    }

                    m_runPropsFromStyle = style.RunProperties;
                }
            }
            // NumberingProperties are part of paragraph properties
            if (NumberingProperties != null)
            {
                // The paragraph's own numbering level is copied after the style, so its values
                // take precedence over the style's.
                Level listLevelProp = GetLevelProperty(NumberingProperties);
                if (listLevelProp != null && listLevelProp.PreviousParagraphProperties != null)
                {
                    ParagraphPr numberingParPr = new ParagraphPr(listLevelProp.PreviousParagraphProperties, m_document);
                    numberingParPr.CopyPropertyTo(ref expanded);
                }
            }
            // Own properties go on last and so take precedence. The merged result is then copied
            // back into this object. Parts CopyImpl doesn't handle, such as the style ID and the
            // mark run properties, keep their own values. Example: style Justification center, own
            // Justification absent, own numbering level Left 720, own Left 360: this ends up with
            // center and Left 360.
            this.CopyPropertyTo(ref expanded);
            expanded.CopyImpl(this);

            // expandStyle for paragraphMarkRunProperties
            if (ParagraphMarkRunProperties != null)
            {
                // The mark's run properties are expanded through RunPr against their own style and
                // replaced by a parse of the expanded XML.
                RunPr currentChildRunProp = new RunPr(this.ParagraphMarkRunProperties, m_document);
                currentChildRunProp.ExpandStyle(m_document);
                this.ParagraphMarkRunProperties = new ParagraphMarkRunProperties(currentChildRunProp.OuterXml);
            }
        }

        public Level GetLevelProperty(NumberingProperties listPr)
        {
            // With numId and ilvl, that level is returned. With only numId, level "0" is returned.
            // Without numId the result is null. The lookup uses m_document.ListHandler directly,
            // so both must be set.
            if (listPr.NumberingId != null && listPr.NumberingId.Val != null && listPr.NumberingLevelReference != null && listPr.NumberingLevelReference.Val != null)
            {
                return this.m_document.ListHandler.GetLevelProperty(listPr.NumberingId.Val, listPr.NumberingLevelReference.Val);
            }
            if (listPr.NumberingId != null && listPr.NumberingId.Val != null)
            {
                return this.m_document.ListHandler.GetLevelProperty(listPr.NumberingId.Val, "0");
            }
            return null;
        }

        public void CascadeRunProperties(RunPr cache)
        {
            // The cache is first copied into a fresh RunPr, and every later write targets that
            // copy or the paragraph mark's properties.
            RunPr cashedProperties = new RunPr(m_document);
            cache.CopyPropertyTo(ref cashedProperties);

            RunPr paragraphMarkProperties = null;
            if (this.ParagraphMarkRunProperties != null)
            {
                paragraphMarkProperties = new RunPr(this.ParagraphMarkRunProperties, m_document);
                // The mark's properties are copied into the copy of the cache, so the combined set
                // starts from the cache with the mark's properties layered on.
                paragraphMarkProperties.CopyPropertyTo(ref cashedProperties);
                this.ParagraphMarkRunProperties = new ParagraphMarkRunProperties(paragraphMarkProperties);
            }

            if (paragraphMarkProperties != null)
            {
                // The combined set is copied back into the mark, and its XML replaces
                // ParagraphMarkRunProperties. When the paragraph has no mark run properties,
                // nothing is stored.
                cashedProperties.CopyPropertyTo(ref paragraphMarkProperties);
                this.ParagraphMarkRunProperties = new ParagraphMarkRunProperties(paragraphMarkProperties.OuterXml);
            }
        }

        private static void CopyTabStops(ParagraphProperties destination, Tabs sourceTabs)
        {
            // Nothing is copied when there is no source, or when the source has children but none
            // of them is a TabStop. A source with no children passes this check.
            if (sourceTabs == null ||
                    sourceTabs.ChildElements != null &&
                    sourceTabs.ChildElements.Count > 0 &&
                    !sourceTabs.ChildElements.Any(e => e is TabStop))
            {
                return;
            }

            if (destination.Tabs == null ||
                destination.Tabs.ChildElements == null ||
                destination.Tabs.ChildElements.Count == 0)
            {
                // An empty destination receives a whole clone of the source, including any
                // non-TabStop children it holds.
                destination.Tabs = (Tabs)sourceTabs.CloneNode(true);
            }
            else
            {
                // Source stops come first, so they win at every position both sides define.
                var children = new List<OpenXmlElement>();
                foreach (var child in sourceTabs)
                {
                    if (child is TabStop tabStop)
                    {
                        children.Add((TabStop)tabStop.CloneNode(true));
                    }
                }

                // Destination stops are kept only at positions the source doesn't use. Example:
                // destination 720 and 1440, source 1440 center and 2880, gives 1440 center, 2880,
                // 720. The order is source stops followed by the surviving destination stops, not
                // sorted by position.
                foreach (var child in destination.Tabs.ChildElements)
                {
                    if (child is TabStop right)
                    {
                        var leftNode = false;
                        foreach (var item in sourceTabs)
                        {
                            if (item is TabStop left)
                            {
                                // Numeric positions are compared as integers. When either side
                                // lacks a parsed value, the raw attribute text is compared
                                // instead.
                                if (right.Position.HasValue && left.Position.HasValue)
                                {
                                    if ((int)right.Position != (int)left.Position)
                                    {
                                        continue;
                                    }
                                    leftNode = true;
                                    break;
                                }
                                else if (!string.IsNullOrEmpty(right.Position.InnerText) && !string.IsNullOrEmpty(left.Position.InnerText) && right.Position.InnerText.Equals(left.Position.InnerText))
                                {
                                    leftNode = true;
                                    break;
                                }
                            }
                        }
                        if (!leftNode)
                        {
                            children.Add((TabStop)right.CloneNode(true));
                        }
                    }
                }
                // The new Tabs replaces the destination's, so non-TabStop children of the old
                // destination Tabs are not kept.
                destination.Tabs = new Tabs(children);
            }
        }
        #endregion Methods       
    }
}
