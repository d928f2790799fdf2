/*
 * Declares the token type numbers as constants with the same names and values as those on
 * PopularityParser, and the parser's tokenNames_ array is indexed by them. Numbers 0 and 2 have no
 * name. Both lists must change together, and DIVIDE to STAR must stay consecutive because the
 * parser tests that range.
 */
namespace RallaRen.Longitude.PopularityRating

{
	// Generate header specific to the tree output
	
	/// <summary> Title: PopularityParserTokenTypes.cs
	/// Description: This is ANTLR generated tokens file.
	/// </summary>
	public class PopularityParserTokenTypes
	{
		public const int EOF = 1;
		public const int NULL_TREE_LOOKAHEAD = 3;
		public const int LPAREN = 4;
		public const int RPAREN = 5;
		public const int COMMA = 6;
		public const int CONVERT = 7;
		public const int ASCIIStringLiteral = 8;
		public const int ACOS = 9;
		public const int ASIN = 10;
		public const int ATAN = 11;
		public const int CEIL = 12;
		public const int COS = 13;
		public const int COSH = 14;
		public const int EXP = 15;
		public const int FABS = 16;
		public const int FLOOR = 17;
		public const int LOG = 18;
		public const int LOG10 = 19;
		public const int SIN = 20;
		public const int SINH = 21;
		public const int SQRT = 22;
		public const int TAN = 23;
		public const int TANH = 24;
		public const int POW = 25;
		public const int ATAN2 = 26;
		public const int FMOD = 27;
		public const int DIVIDE = 28;
		public const int PLUS = 29;
		public const int MINUS = 30;
		public const int STAR = 31;
		public const int NonQuotedIdentifier = 32;
		public const int Real = 33;
		public const int Integer = 34;
		public const int DOT = 35;
		public const int Whitespace = 36;
		public const int Letter = 37;
		public const int Digit = 38;
		public const int Exponent = 39;
		/// <summary>
		/// Number is the highest type, matching the node type limit of 40 set in PopularityParser.
		/// </summary>
		public const int Number = 40;
	}
}
