/*
 * Splits formula text into tokens for PopularityParser in the ANTLR CharScanner style: nextToken
 * looks at the next character, calls one m-rule that consumes characters and leaves its token in
 * returnToken_, then remaps identifiers that spell function keywords to their keyword types
 * through the literals table. Whitespace produces no token, so nextToken loops past it. Matching
 * ignores case. The integer constants are the token types shared with the parser and with
 * PopularityFormula, which tests EOF and NonQuotedIdentifier.
 */
namespace RallaRen.Longitude.PopularityRating
{
    using System;
    using System.Collections;
    using System.IO;
    using antlr;
    using TokenStreamHiddenTokenFilter = antlr.TokenStreamHiddenTokenFilter;
    using TokenStreamRecognitionException = antlr.TokenStreamRecognitionException;
    using TokenStreamIOException = antlr.TokenStreamIOException;
    using SemanticException = antlr.SemanticException;
    using BitSet = antlr.collections.impl.BitSet;
    
	public class PopularityLexer : antlr.CharScanner , TokenStream
	{
		/// <summary>
		/// These type numbers must agree with the parser's, since PopularityFormula compares AST
		/// node types against EOF and NonQuotedIdentifier from here; Letter, Digit and Exponent
		/// only label helper rules that are called without building tokens.
		/// </summary>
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
		public const int Number = 40;
		
    	/// <summary>
    	/// Each constructor wraps its input one level further until it reaches a shared input
    	/// state, so all four end up calling initialize.
    	/// </summary>
    	public PopularityLexer(Stream ins) : this(new ByteBuffer(ins))
    	{
    	}
    	
    	public PopularityLexer(TextReader r) : this(new CharBuffer(r))
    	{
    	}
    	
    	public PopularityLexer(InputBuffer ib) : this(new LexerSharedInputState(ib))
    	{
    	}

    	public PopularityLexer(LexerSharedInputState state) : base(state)
    	{
		 	initialize();
    	}



		/// <summary>
		/// Turns off case sensitivity for characters and keywords, and fills the keyword table read
		/// by testLiteralsTable: each function name maps to its token type constant, e.g. "sqrt" to
		/// 22, which is SQRT. The table's comparer ignores case, so "SQRT" finds the same entry.
		/// </summary>
		private void initialize()
		{
			caseSensitiveLiterals = false;
			setCaseSensitive(false);
			literals = new Hashtable(100, 0.4f, StringComparer.CurrentCultureIgnoreCase);
			literals.Add("sqrt", 22);
			literals.Add("atan", 11);
			literals.Add("sinh", 21);
			literals.Add("ceil", 12);
			literals.Add("atan2", 26);
			literals.Add("log", 18);
			literals.Add("fabs", 16);
			literals.Add("exp", 15);
			literals.Add("cosh", 14);
			literals.Add("sin", 20);
			literals.Add("fmod", 27);
			literals.Add("tanh", 24);
			literals.Add("cos", 13);
			literals.Add("pow", 25);
			literals.Add("floor", 17);
			literals.Add("asin", 10);
			literals.Add("tan", 23);
			literals.Add("acos", 9);
			literals.Add("convert", 7);
			literals.Add("log10", 19);
		}

		/// <summary>
		/// Returns the next non-skipped token. The switch on the first character picks exactly one
		/// rule; since matching ignores case, upper-case letters arrive here as lower case and fall
		/// into the identifier cases. At end of input it returns an EOF token, and any other
		/// unmatched character, such as '#', raises NoViableAltForCharException, rethrown as
		/// TokenStreamRecognitionException.
		/// </summary>
		override public antlr.IToken nextToken()
		{
			antlr.IToken returnToken = null;
			for (;;)
			{
				int _ttype = Token.INVALID_TYPE;
				// Clearing the buffer makes each rule's _begin start at zero, so token text holds
				// only the current token's characters.
				resetText();
				try    // for char stream error handling
				{
					try     // for lexical and char stream error handling
					{
						switch ( cached_LA1 )
						{
						case ',':
						{
							mCOMMA(true);
							returnToken = returnToken_;
							break;
						}
						case '(':
						{
							mLPAREN(true);
							returnToken = returnToken_;
							break;
						}
						case ')':
						{
							mRPAREN(true);
							returnToken = returnToken_;
							break;
						}
						case '/':
						{
							mDIVIDE(true);
							returnToken = returnToken_;
							break;
						}
						case '+':
						{
							mPLUS(true);
							returnToken = returnToken_;
							break;
						}
						case '-':
						{
							mMINUS(true);
							returnToken = returnToken_;
							break;
						}
						case '*':
						{
							mSTAR(true);
							returnToken = returnToken_;
							break;
						}
						case '\t': case '\n': case '\r': case ' ':
						{
							mWhitespace(true);
							returnToken = returnToken_;
							break;
						}
						case '.': case '0': case '1': case '2':
						case '3': case '4': case '5': case '6':
						case '7': case '8': case '9':
						{
							mNumber(true);
							returnToken = returnToken_;
							break;
						}
						case 'a': case 'b': case 'c': case 'd':
						case 'e': case 'f': case 'g': case 'h':
						case 'i': case 'j': case 'k': case 'l':
						case 'm': case 'n': case 'o': case 'p':
						case 'q': case 'r': case 's': case 't':
						case 'u': case 'v': case 'w': case 'x':
						case 'y': case 'z':
						{
							mNonQuotedIdentifier(true);
							returnToken = returnToken_;
							break;
						}
						case '\'':
						{
							mASCIIStringLiteral(true);
							returnToken = returnToken_;
							break;
						}
						default:
						{
							if (cached_LA1==EOF_CHAR) { uponEOF(); returnToken = makeToken(Token.EOF_TYPE); }
							else {throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());}
							break;
						}
						}
						// The whitespace rule leaves returnToken_ null, so the loop starts over
						// with the next character instead of returning.
						if ( null==returnToken ) continue; // found SKIP token
						_ttype = returnToken.Type;
						// Keyword lookup on the finished token: for an identifier such as "pow"
						// this yields POW (25) in place of NonQuotedIdentifier.
						_ttype = testLiteralsTable(_ttype);
						returnToken.Type = _ttype;
						return returnToken;
					}
					catch (RecognitionException e) {
						throw new TokenStreamRecognitionException(e);
					}
				}
				catch (CharStreamException cse) {
					if ( cse is CharStreamIOException ) {
						throw new TokenStreamIOException(((CharStreamIOException)cse).io);
					}
					else {
						throw new TokenStreamException(cse.Message);
					}
				}
			}
		}
		
	/// <summary>
	/// Matches no characters; the DOT type the parser sees comes from mNumber, which sets it for a
	/// lone '.'.
	/// </summary>
	protected void mDOT(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = DOT;
		
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Single-character rules like this one match one fixed character and, when asked, build a
	/// token whose text is that character, cut from the buffer starting at _begin.
	/// </summary>
	public void mCOMMA(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = COMMA;
		
		match(',');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mLPAREN(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = LPAREN;
		
		match('(');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mRPAREN(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = RPAREN;
		
		match(')');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mDIVIDE(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = DIVIDE;
		
		match('/');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mPLUS(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = PLUS;
		
		match('+');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mMINUS(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = MINUS;
		
		match('-');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	public void mSTAR(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = STAR;
		
		match('*');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}


	/// <summary>
	/// Consumes exactly one whitespace character per call, so a run of three spaces costs three
	/// passes through nextToken.
	/// </summary>
	public void mWhitespace(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Whitespace;
		
		{
		switch ( cached_LA1 )
		{
		case ' ':
		{
			match(' ');
			break;
		}
		case '\t':
		{
			match('\t');
			break;
		}
		case '\n':
		{
			match('\n');
			break;
		}
		case '\r':
		{
			match('\r');
			break;
		}
		default:
		{
			throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
		}
		 }
		}
		// Outside a predicate trial the type becomes SKIP, so no token is built and returnToken_
		// stays null; during a trial the type is left alone.
		if ( inputState.guessing == 0 )
		{
			 _ttype = Token.SKIP;
		}
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Identifier body helper: one letter a-z or an underscore, called with false so it only
	/// consumes.
	/// </summary>
	protected void mLetter(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Letter;
		
		switch ( cached_LA1 )
		{
		case 'a': case 'b': case 'c': case 'd':
		case 'e': case 'f': case 'g': case 'h':
		case 'i': case 'j': case 'k': case 'l':
		case 'm': case 'n': case 'o': case 'p':
		case 'q': case 'r': case 's': case 't':
		case 'u': case 'v': case 'w': case 'x':
		case 'y': case 'z':
		{
			matchRange('a','z');
			break;
		}
		case '_':
		{
			match('_');
			break;
		}
		default:
		{
			throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
		}
		 }
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Consumes one digit; mNumber, mExponent and mNonQuotedIdentifier all call it without building
	/// a token.
	/// </summary>
	protected void mDigit(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Digit;
		
		matchRange('0','9');
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}

	/// <summary>
	/// Matches no characters; Integer and Real tokens come from mNumber assigning these types to
	/// _ttype.
	/// </summary>
	protected void mInteger(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Integer;
		
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	protected void mReal(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Real;
		
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Matches an exponent suffix: 'e', an optional sign, then at least one digit, e.g. "e-12" or
	/// "e5". A sign with no digit after it, as in "e+)", fails in the digit loop because _cnt48 is
	/// still zero.
	/// </summary>
	protected void mExponent(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Exponent;
		
		match('e');
		{
		switch ( cached_LA1 )
		{
		case '+':
		{
			match('+');
			break;
		}
		case '-':
		{
			match('-');
			break;
		}
		case '0': case '1': case '2': case '3':
		case '4': case '5': case '6': case '7':
		case '8': case '9':
		{
			break;
		}
		default:
		{
			throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
		}
		 }
		}
		{ // ( ... )+
		int _cnt48=0;
		for (;;)
		{
			if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
				mDigit(false);
			}
			else
			{
				if (_cnt48 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
			}
			
			_cnt48++;
		}
		}    // ( ... )+
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}

	/// <summary>
	/// Lexes numbers and the lone dot, choosing the type by shape: "42" gives Integer, ".5" gives
	/// Real and "." alone gives DOT. When the text starts with a digit, a syntactic predicate
	/// decides between Real and Integer.
	/// </summary>
	public void mNumber(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = Number;
		
		bool synPredMatched56 = false;
		// The predicate is only tried when the first character is a digit and the second is in
		// tokenSet_0_. It marks the input, raises guessing so no types are set, tries digits
		// followed by '.' or 'e', then rewinds; success means Real. If tried on "12)", the trial
		// hits ')' and throws, the flag drops to false and Integer is chosen.
		if (((cached_LA1 >= '0' && cached_LA1 <= '9') && (tokenSet_0_.member(cached_LA2)))) {
			int _m56 = mark();
			synPredMatched56 = true;
			inputState.guessing++;
			try {
				{
				{ // ( ... )+
				int _cnt55=0;
				for (;;)
				{
					if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
						mDigit(false);
					}
					else
					{
						if (_cnt55 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
					}
					
					_cnt55++;
				}
				}    // ( ... )+
				{
				switch ( cached_LA1 )
				{
				case '.':
				{
					match('.');
					break;
				}
				case 'e':
				{
					match('e');
					break;
				}
				default:
				{
					throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
				}
				 }
				}
				}
			}
			catch (RecognitionException)
			{
				synPredMatched56 = false;
			}
			// Rewinding on both outcomes lets the real match below start again from the first
			// digit.
			rewind(_m56);
			inputState.guessing--;
		}
		// Real path: digits, then either '.' with optional digits and an optional exponent, or an
		// exponent directly, so "12.5e3" and "7e2" come out as Real once the predicate has
		// matched.
		if ( synPredMatched56 )
		{
			{ // ( ... )+
			int _cnt58=0;
			for (;;)
			{
				if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
					mDigit(false);
				}
				else
				{
					if (_cnt58 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
				}
				
				_cnt58++;
			}
			}    // ( ... )+
			{
			switch ( cached_LA1 )
			{
			case '.':
			{
				match('.');
				{ // ( ... )*
				for (;;)
				{
					if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
						mDigit(false);
					}
					else
					{
						break;
					}
					
				}
				} // ( ... )*
				{
				switch ( cached_LA1 )
				{
				case 'e':
				{
					mExponent(false);
					break;
				}
				default:
				{
					break;
				}
				 }
				}
				break;
			}
			case 'e':
			{
				mExponent(false);
				break;
			}
			default:
			{
				throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
			}
			 }
			}
			// Types are only committed outside a trial; while guessing is non-zero, only the
			// characters are checked.
			if ( inputState.guessing == 0 )
			{
				_ttype = Real; 
			}
		}
		else if ((cached_LA1 == '.')) {
			// A leading dot is DOT unless digits follow, in which case it becomes Real, so ".5e1"
			// is Real and "." alone is DOT.
			match('.');
			if ( inputState.guessing == 0 )
			{
				_ttype = DOT;
			}
			{
			if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
				{ // ( ... )+
				int _cnt65=0;
				for (;;)
				{
					if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
						mDigit(false);
					}
					else
					{
						if (_cnt65 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
					}
					
					_cnt65++;
				}
				}    // ( ... )+
				{
				if ((cached_LA1 == 'e')) {
					mExponent(false);
				}
				
				}
				if ( inputState.guessing == 0 )
				{
					_ttype = Real;
				}
			}
			
			}
		}
		else if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
			{ // ( ... )+
			// Digits whose predicate was not tried or failed: the whole run becomes Integer, e.g.
			// "42".
			int _cnt68=0;
			for (;;)
			{
				if (((cached_LA1 >= '0' && cached_LA1 <= '9'))) {
					mDigit(false);
				}
				else
				{
					if (_cnt68 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
				}
				
				_cnt68++;
			}
			}    // ( ... )+
			if ( inputState.guessing == 0 )
			{
				_ttype = Integer;
			}
		}
		else {
			throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
		}
		
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Identifiers start with a letter a-z, then take letters, underscores and digits until any
	/// other character, e.g. "download_count2". testLiteralsTable then turns keyword spellings such
	/// as "log10" into their keyword type, so the type is already set here even when the caller is
	/// not nextToken.
	/// </summary>
	public void mNonQuotedIdentifier(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = NonQuotedIdentifier;
		
		matchRange('a','z');
		{ // ( ... )*
		bool more = true;
		while (more)
		{
			switch ( cached_LA1 )
			{
			case 'a': case 'b': case 'c': case 'd':
			case 'e': case 'f': case 'g': case 'h':
			case 'i': case 'j': case 'k': case 'l':
			case 'm': case 'n': case 'o': case 'p':
			case 'q': case 'r': case 's': case 't':
			case 'u': case 'v': case 'w': case 'x':
			case 'y': case 'z': case '_':
			{
				mLetter(false);
				break;
			}
			case '0': case '1': case '2': case '3':
			case '4': case '5': case '6': case '7':
			case '8': case '9':
			{
				mDigit(false);
				break;
			}
			default:
			{
				more = false;
				break;
			}
			 }
		}
		} // ( ... )*
		_ttype = testLiteralsTable(_ttype);
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}


    /// <summary>
    /// Single-quoted string: opening quote, any characters passing tokenSet_1_, closing quote, then
    /// more quoted segments as long as another quote follows directly. So 'it''s' lexes as one
    /// token whose text keeps all four quotes. A missing closing quote makes the final match fail.
    /// </summary>
    public void mASCIIStringLiteral(bool _createToken) {
		int _ttype; antlr.IToken token = null; int _begin = text.Length;
		_ttype = ASCIIStringLiteral;
		
		match('\'');
		{ // ( ... )*
		for (;;)
		{
			if ((tokenSet_1_.member(cached_LA1))) {
				{ // ( ... )+
				int _cnt74=0;
				for (;;)
				{
					if ((tokenSet_1_.member(cached_LA1))) {
						matchNot('\'');
					}
					else
					{
						if (_cnt74 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
					}
					
					_cnt74++;
				}
				}    // ( ... )+
			}
			else {
				break;
			}
			
		}
		} // ( ... )*
		match('\'');
		{ // ( ... )*
		for (;;)
		{
			if ((cached_LA1 == '\'')) {
				match('\'');
				{ // ( ... )*
				for (;;)
				{
					if ((tokenSet_1_.member(cached_LA1))) {
						matchNot('\'');
					}
					else
					{
						break;
					}
					
				}
				} // ( ... )*
				match('\'');
			}
			else
			{
				break;
			}
			
		}
		} // ( ... )*
		if (_createToken && (null == token) && (_ttype != Token.SKIP))
		{
			token = makeToken(_ttype);
			token.setText(text.ToString(_begin, text.Length-_begin));
		}
		returnToken_ = token;
	}
	
	/// <summary>
	/// Bit set built from a fixed long array; tokenSet_0_ is read only as the second-character gate
	/// of the number predicate.
	/// </summary>
	private static long[] mk_tokenSet_0_()
	{
		long[] data = new long[1025];
		data[0]=288019269919178752L;
		data[1]=137438953472L;
		for (int i = 2; i<=1024; i++) { data[i]=0L; }
		return data;
	}
	public static readonly BitSet tokenSet_0_ = new BitSet(mk_tokenSet_0_());
	/// <summary>
	/// tokenSet_1_ decides which characters mASCIIStringLiteral accepts inside a quoted segment,
	/// each consumed through matchNot('\'').
	/// </summary>
	private static long[] mk_tokenSet_1_()
	{
		long[] data = new long[2048];
		data[0]=-549755813889L;
		for (int i = 1; i<=1022; i++) { data[i]=-1L; }
		data[1023]=9223372036854775807L;
		for (int i = 1024; i<=2047; i++) { data[i]=0L; }
		return data;
	}
	public static readonly BitSet tokenSet_1_ = new BitSet(mk_tokenSet_1_());
}
}
