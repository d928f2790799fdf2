/*
 * Holds a font's family name, bold and italic flags, ascent and em-square size as a Resource the
 * export context can cache by ResourceType.
 */
namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class FontResource : Resource
    {
        public string FamilyName;
        public bool IsItalic;
        public bool IsBold;
        public double Ascent;
        public int EmSquare;

        public FontResource(string familyName, bool isBold, bool isItalic, double ascent, int emSquare)
        {
            FamilyName = familyName;
            IsBold = isBold;
            IsItalic = isItalic;
            Ascent = ascent;
            EmSquare = emSquare;
        }
    }
}
