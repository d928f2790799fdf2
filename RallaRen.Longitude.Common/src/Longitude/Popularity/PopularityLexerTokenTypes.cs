/*
 * Defines integer token-type codes as constants, with no behaviour of their own. Codes 4 through
 * 22 carry the names of C math library functions, and 24 through 31 carry punctuation and
 * arithmetic operators. EOF is 1 and NULL_TREE_LOOKAHEAD is 3; no constant here takes 2. Each
 * value is distinct, so a token's type number maps back to exactly one name.
 */
namespace RallaRen.Longitude.Popularity
{
    public class PopularityLexerTokenTypes
    {
        public const int EOF = 1;
        public const int NULL_TREE_LOOKAHEAD = 3;
        public const int ACOS = 4;
        public const int ASIN = 5;
        public const int ATAN = 6;
        public const int ATAN2 = 7;
        public const int CEIL = 8;
        public const int COS = 9;
        public const int COSH = 10;
        public const int EXP = 11;
        public const int FABS = 12;
        public const int FLOOR = 13;
        public const int FMOD = 14;
        public const int LOG = 15;
        public const int LOG10 = 16;
        public const int POW = 17;
        public const int SIN = 18;
        public const int SINH = 19;
        public const int SQRT = 20;
        public const int TAN = 21;
        public const int TANH = 22;
        public const int EXPR = 23;
        public const int DOT = 24;
        public const int COMMA = 25;
        public const int LPAREN = 26;
        public const int RPAREN = 27;
        public const int DIVIDE = 28;
        public const int PLUS = 29;
        public const int MINUS = 30;
        public const int STAR = 31;
        /// <summary>
        /// Whitespace through ASCIIStringLiteral name classes of characters or whole literals
        /// rather than single symbols.
        /// </summary>
        public const int Whitespace = 32;
        public const int Letter = 33;
        public const int Digit = 34;
        public const int Integer = 35;
        public const int Real = 36;
        public const int Exponent = 37;
        public const int Number = 38;
        public const int NonQuotedIdentifier = 39;
        public const int ASCIIStringLiteral = 40;
    }
}
