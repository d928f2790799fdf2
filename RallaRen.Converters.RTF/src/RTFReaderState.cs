/*
 * Carries the character and paragraph formatting in effect at one point while RTF is read. A new
 * state starts from the defaults in ResetValues. Or builds a new state from an outer state and a
 * nested one. Clone goes through Or to return a separate object, so later changes to the copy do
 * not touch the original.
 */
using System;

namespace RallaRen
{
    class RTFReaderState : ICloneable
    {
        public bool BoldIsActive;
        public bool ItalicIsActive;
        public bool UnderlineIsActive;
        public bool StrikeIsActive;
        public int ColorFont;
        public int HighlightFont;
        public float FontSize;
        public int FirstLineIndent;
        public int LeftIndent;
        public int RightIndent;
        public string ParaHorizontalAlignment;
        public string ParaListType;
        public bool ParaIsBulletedOrNumberred;
        public float ParaLineSpacing;
        public float ParaSpacingAfter;
        public float ParaSpacingBefore;
        public bool ParaBorderIsActive;
        public string ParaBorderType;
        public string ParaLineSpacingRule;
        public bool ParaRightToLeft;
        public int FontId;
        /// <summary>
        /// Empty string rather than null when no link is active.
        /// </summary>
        public string CurrentLink;
        public bool IsLocalLink;
        public RTFReaderState()
        {
            ResetValues();
        }
        /// <summary>
        /// Each argument goes to the matching field, with currentHyperlink going to CurrentLink; Or
        /// and Clone build their results only through this constructor.
        /// </summary>
        public RTFReaderState(bool boldIsActive, bool italicIsActive, bool underlineIsActive, bool strikeIsActive, int colorFont, int highlightFont, float fontSize, int firstLineIndent, int leftIndent, int rightIndent,
            string paraHorizontalAlignment, string paraListType, bool paraIsBulletedOrNumberred, float paraLineSpacing, bool paraBorderIsActive,
            string paraBorderType, string paraLineSpacingRule, bool paraRightToLeft, int fontId, string currentHyperlink, bool isLocalLink)
        {
            this.BoldIsActive = boldIsActive;
            this.ItalicIsActive = italicIsActive;
            this.UnderlineIsActive = underlineIsActive;
            this.StrikeIsActive = strikeIsActive;
            this.ColorFont = colorFont;
            this.HighlightFont = highlightFont;
            this.FontSize = fontSize;
            this.FirstLineIndent = firstLineIndent;
            this.LeftIndent = leftIndent;
            this.RightIndent = rightIndent;
            this.ParaHorizontalAlignment = paraHorizontalAlignment;
            this.ParaListType = paraListType;
            this.ParaIsBulletedOrNumberred = paraIsBulletedOrNumberred;
            this.ParaLineSpacing = paraLineSpacing;
            this.ParaBorderIsActive = paraBorderIsActive;
            this.ParaBorderType = paraBorderType;
            this.ParaLineSpacingRule = paraLineSpacingRule;
            this.ParaRightToLeft = paraRightToLeft;
            this.FontId = fontId;
            this.CurrentLink = currentHyperlink;
            this.IsLocalLink = isLocalLink;
        }
        /// <summary>
        /// Sets every flag to false, colors, indents and spacing to 0, FontSize to 22, alignment to
        /// "left" and the other strings to empty. FontId is left as it is. The parameterless
        /// constructor calls this, so a new state and a reset state start from the same values.
        /// </summary>
        public void ResetValues()
        {
            this.BoldIsActive = false;
            this.ItalicIsActive = false;
            this.UnderlineIsActive = false;
            this.StrikeIsActive = false;
            this.ColorFont = 0;
            this.HighlightFont = 0;
            this.FontSize = 22;
            this.FirstLineIndent = 0;
            this.LeftIndent = 0;
            this.RightIndent = 0;
            this.ParaHorizontalAlignment = "left";
            this.ParaListType = "";
            this.ParaIsBulletedOrNumberred = false;
            this.ParaLineSpacing = 0;
            this.ParaBorderIsActive = false;
            this.ParaBorderType = "";
            this.ParaLineSpacingRule = "";
            this.ParaRightToLeft = false;
            ParaSpacingAfter = 0;
            ParaSpacingBefore = 0;
            CurrentLink = string.Empty;
            this.IsLocalLink = false;
        }
        /// <summary>
        /// The flags for bold, italic, underline, strike, bulleted, border and right-to-left are
        /// true if either state has them, so a flag set outside stays on in the nested scope. Every
        /// other value passed on comes from nestedObj. Example: an outer bold state at size 24
        /// combined with a nested italic state at size 30 gives bold italic at size 30.
        /// </summary>
        public RTFReaderState Or(RTFReaderState nestedObj)
        {
            return new RTFReaderState((this.BoldIsActive || nestedObj.BoldIsActive),
                (this.ItalicIsActive || nestedObj.ItalicIsActive), (this.UnderlineIsActive || nestedObj.UnderlineIsActive),
                (this.StrikeIsActive || nestedObj.StrikeIsActive), nestedObj.ColorFont, nestedObj.HighlightFont, nestedObj.FontSize, nestedObj.FirstLineIndent, nestedObj.LeftIndent, nestedObj.RightIndent,
                nestedObj.ParaHorizontalAlignment, nestedObj.ParaListType, (this.ParaIsBulletedOrNumberred || nestedObj.ParaIsBulletedOrNumberred), nestedObj.ParaLineSpacing,
                (this.ParaBorderIsActive || nestedObj.ParaBorderIsActive), nestedObj.ParaBorderType, nestedObj.ParaLineSpacingRule, (this.ParaRightToLeft || nestedObj.ParaRightToLeft), nestedObj.FontId
                , nestedObj.CurrentLink, nestedObj.IsLocalLink);
        }

        /// <summary>
        /// Combining a state with itself keeps each passed value, since x || x equals x, and wraps
        /// them in a new object.
        /// </summary>
        public object Clone()
        {
            return this.Or(this);
        }
    }
}
