/*
 * String constants for attribute names, grouped by element kind: paragraph text-align and text
 * letter-spacing.
 */
namespace RallaRen.DocumentConversion.Output.Xml
{
    public static class FixmlAttributeNames
    {
        public static class Para
        {
            public const string TextAlign = "text-align";
        }

        public static class Text
        {
            public const string LetterSpacing = "letter-spacing";
        }
    }
}
