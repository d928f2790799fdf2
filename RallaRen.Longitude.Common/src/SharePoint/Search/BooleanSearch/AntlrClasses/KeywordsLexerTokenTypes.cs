/*
 * Standalone copy of KeywordsLexer's token-type codes, so other code can compare token types
 * without the lexer class. The values must match the lexer's constants, including the literal
 * codes 4 to 7 that its table assigns.
 */
namespace RallaRen.SharePoint.Search.BooleanSearch.AntlrClasses
{
    public class KeywordsLexerTokenTypes
    {
        public const int EOF = 1;
        public const int NULL_TREE_LOOKAHEAD = 3;
        public const int AND = 4;
        public const int OR = 5;
        public const int NOT = 6;
        public const int NEAR = 7;
        public const int EXPR = 8;
        public const int LPAREN = 9;
        public const int RPAREN = 10;
        public const int COLON = 11;
        public const int Whitespace = 12;
        public const int Keyword = 13;
        public const int Letter = 14;
        public const int Prefix = 15;
    }
}
