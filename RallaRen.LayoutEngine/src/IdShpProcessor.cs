/*
 * Declares enums for break kinds, output targets and auto-number formats. Each list format has an
 * explicit integer value.
 */
using System.IO;

namespace RallaRen.LayoutEngine
{
    enum BreakType
    {
        Line,
        Page
    }

    enum OutputType
    {
        Stream,
        Document
    }

    enum AutoNumberFormat
    {
        /// <summary>
        /// The explicit values keep each format stable as an integer. The numbered formats run from
        /// 0 through 19, and Bulleted alone is negative.
        /// </summary>
        Bulleted = -1,
        AlphaLowerCharacterParenBoth = 0,
        AlphaUpperCharacterParenBoth = 1,
        AlphaLowerCharacterParenR = 2,
        AlphaUpperCharacterParenR = 3,
        AlphaLowerCharacterPeriod = 4,
        AlphaUpperCharacterPeriod = 5,
        ArabicParenBoth = 6, // (1) (2) (3)
        ArabicParenR = 7, // 1) 2) 3)
        ArabicPeriod = 8, // 1. 2. 3.
        ArabicPlain = 9, // 1 2 3
        RomanLowerCharacterParenBoth = 10, // (i) (ii) (iii)
        RomanUpperCharacterParenBoth = 11, // (I) (II) (III)
        RomanLowerCharacterParenR = 12, // i) ii) iii)
        RomanUpperCharacterParenR = 13, // I) II) III)
        RomanLowerCharacterPeriod = 14, // i. ii. iii.
        RomanUpperCharacterPeriod = 15, // I. II. III.
        AlphaLowerCharacterPlain = 16,
        AlphaUpperCharacterPlain = 17,
        RomanLowerCharacterPlain = 18,
        RomanUpperCharacterPlain = 19,
    }
}
