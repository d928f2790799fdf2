/*
 * Resolves inherited text formatting from a slide's main master, so paragraph and run properties
 * start from the master's defaults. The constructor captures the master's TextMasterStyleAtom
 * children once. Each ExtractProperties call then finds the style atoms whose TextType matches the
 * requested one and pushes their per-level runs into the target properties object, from level 0 up
 * to the requested level, so deeper levels override shallower ones. Some text types first borrow a
 * related master style before their exact style is applied. The colour-scheme and master-record
 * properties let other slide code reach the master's records through the owning PptSlide.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    class MasterSlideHandler : PptObject
    {
        /// <summary>
        /// Starts as an empty list, so lookups find nothing when the slide has no usable main
        /// master; the constructor replaces it with the master's own style atoms.
        /// </summary>
        List<TextMasterStyleAtom> m_textStyles = new List<TextMasterStyleAtom>(1);

        public MasterSlideHandler(PptObject _parent)
        {
            // The parent must be set before GetParent is used on the next line, because the slide
            // is found through it.
            m_parent = _parent;

            //extract title style
            PptSlideKeeper masterSldKeeper = this.GetParent<PptSlide>().GetMainMaster();
            // With no main master, or no record on it, the empty list stays and every lookup
            // outside the UNUSED5 case applies nothing.
            if (masterSldKeeper != null && masterSldKeeper.Slide != null)
            {
                m_textStyles = masterSldKeeper.Slide.GetChildren<TextMasterStyleAtom>();
            }
        }

        #region Methods
        public override void Parse()
        {

        }

        public override void Write(XmlWriter xmlWriter)
        {
        }

        /// <summary>
        /// Accumulates master paragraph formatting into paragraphProperties for one indent level.
        /// UpdateProperties only overwrites fields whose flags are set, so applying levels 0..level
        /// in order lets each deeper level override the one before. If level is not below a style's
        /// IndentLevelCount, nothing from that style is applied.
        /// </summary>
        public void ExtractProperties(PptParagraphProperties paragraphProperties, int level, TextType textType)
        {
            if (textType == TextType.UNUSED5)// notes type doesn't exist in master
            {
                // UNUSED5 text takes its defaults from the document-wide TextMasterStyleAtom in
                // the environment rather than from the slide's master, and returns without the
                // type lookups below.
                TextMasterStyleAtom bodyType = this.GetParent<PptSlide>().PptDocument.Environment.TextMasterStyleAtom;
                if (level < bodyType.IndentLevelCount)
                {
                    for (int i=0; i <= level; i++)
                        paragraphProperties.UpdateProperties(bodyType.ParagraphRunList[i]);
                }
                return;
            }

            // UNUSED9 serves as the marker for having no fallback type.
            TextType lookForTextType = TextType.UNUSED9;

            // Centre, half and quarter body text use the BODY_NOTEMASTER style as a base before
            // their own style, and centre titles use TITLE_NOTESMASTER.
            if (textType == TextType.CENTERBODY || textType == TextType.HALFBODY ||
                textType == TextType.QUARTERBODY)
            {
                lookForTextType = TextType.BODY_NOTEMASTER;
            }
            else if (textType == TextType.CENTERTITLE)
            {
                lookForTextType = TextType.TITLE_NOTESMASTER;
            }

            // The fallback style is applied first, so the exact style applied afterwards wins for
            // any property both set. Example: a CENTERTITLE paragraph at level 1 gets
            // TITLE_NOTESMASTER runs 0 and 1, then CENTERTITLE runs 0 and 1.
            if (lookForTextType != TextType.UNUSED9)
            {
                foreach (TextMasterStyleAtom textProperties in m_textStyles)
                {
                    if (lookForTextType == textProperties.TextType)
                    {
                        if (level < textProperties.IndentLevelCount)
                        {
                            for (int i = 0; i <= level; i++)
                                paragraphProperties.UpdateProperties(textProperties.ParagraphRunList[i]);
                        }
                    }
                }
            }

            //extract exact paragraph properties
            foreach (TextMasterStyleAtom textProperties in m_textStyles)
            {
                if (textType == textProperties.TextType)
                {
                    if (level < textProperties.IndentLevelCount)
                    {
                        for (int i = 0; i <= level; i++)
                            paragraphProperties.UpdateProperties(textProperties.ParagraphRunList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Run counterpart of the paragraph overload, drawing on CharacterRunList. Unlike that
        /// overload, the fallback style is only used here when a style atom of the exact type
        /// exists, and the fallback and exact runs are interleaved per level.
        /// </summary>
        public void ExtractProperties(PptRunProperties runProperties, int level, TextType textType)
        {
            if (textType == TextType.UNUSED5)// notes type doesn't exist in master
            {
                // As in the paragraph overload, UNUSED5 reads the environment's shared style and
                // stops there.
                TextMasterStyleAtom bodyType = this.GetParent<PptSlide>().PptDocument.Environment.TextMasterStyleAtom;
                if (level < bodyType.IndentLevelCount)
                {
                    for (int i = 0; i <= level; i++)
                        runProperties.UpdateProperties(bodyType.CharacterRunList[i]);
                }
                return;
            }

            TextType lookForTextType = TextType.UNUSED9;

            if (textType == TextType.CENTERBODY || textType == TextType.HALFBODY ||
                textType == TextType.QUARTERBODY)
            {
                lookForTextType = TextType.BODY_NOTEMASTER;
            }
            else if (textType == TextType.CENTERTITLE)
            {
                lookForTextType = TextType.TITLE_NOTESMASTER;
            }

            foreach (TextMasterStyleAtom textProperties in m_textStyles)
            {
                if (textType == textProperties.TextType)
                {
                    if (lookForTextType != TextType.UNUSED9)
                    {
                        foreach (TextMasterStyleAtom textPropertieCor in m_textStyles)
                        {
                            if (lookForTextType == textPropertieCor.TextType)
                            {
                                // The level bound is checked against the exact style's
                                // IndentLevelCount, yet the same index is also used on the
                                // fallback style's list.
                                if (level < textProperties.IndentLevelCount)
                                {
                                    for (int i = 0; i <= level; i++)
                                    {
                                        // At each level the fallback run goes in before the exact
                                        // run, so the exact style wins at that level. A deeper
                                        // fallback level can still override a shallower exact one:
                                        // at level 1 the order is fallback 0, exact 0, fallback 1,
                                        // exact 1.
                                        runProperties.UpdateProperties(textPropertieCor.CharacterRunList[i]);
                                        runProperties.UpdateProperties(textProperties.CharacterRunList[i]);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (level < textProperties.IndentLevelCount)
                        {
                            // Apply the text properties of every level up to the indent level
                            for (int i = 0; i <= level; i++)
                                runProperties.UpdateProperties(textProperties.CharacterRunList[i]);
                        }
                    }
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the colour-scheme atom whose Instance is 1. It searches the main master's
        /// record, or the slide's own record when the slide has no main master, and returns null
        /// when no atom matches.
        /// </summary>
        public ColorSchemeAtom MasterColorScheme
        {
            get
            {
                if (this.GetParent<PptSlide>().GetMainMaster() == null)
                {
                    foreach (ColorSchemeAtom clrScheme in this.GetParent<PptSlide>().SlideReference.GetChildren<ColorSchemeAtom>())
                    {
                        if (clrScheme.Instance == 1)
                            return clrScheme;
                    }
                    return null;
                }

                foreach (ColorSchemeAtom clrScheme in this.GetParent<PptSlide>().GetMainMaster().Slide.GetChildren<ColorSchemeAtom>())
                {
                    if (clrScheme.Instance == 1)
                        return clrScheme;
                }
                return null;
            }
        }

        public MainMasterRecord MasterSlide
        {
            // The as cast yields null when the main master's record is not a MainMasterRecord.
            get { return this.GetParent<PptSlide>().GetMainMaster().Slide as MainMasterRecord; }
        }

        public SlideRecord SpecialMasterSlide
        {
            // Uses the slide's immediate master rather than walking up to the main master.
            get { return this.GetParent<PptSlide>().GetMaster().Slide; }
        }
        #endregion
    }
}
