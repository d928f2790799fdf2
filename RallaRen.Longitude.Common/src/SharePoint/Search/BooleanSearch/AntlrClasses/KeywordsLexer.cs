/*
 * Splits a boolean search string into tokens: parentheses, colons and keywords. A keyword is
 * either a run of Letter-class characters with optional + or - prefixes, or a quoted phrase that
 * may be preceded by + or -. nextToken looks at the next character to pick a rule method. That
 * method consumes the characters and leaves its token in returnToken_ for nextToken to return.
 * Whitespace is dropped and characters that start no rule are skipped. A finished keyword whose
 * text equals and, or, not or near in any case is retyped to that operator's code through the
 * literals table.
 */
using System;

using Stream						= System.IO.Stream;
using TextReader					= System.IO.TextReader;
using Hashtable						= System.Collections.Hashtable;

using TokenBuffer					= antlr.TokenBuffer;
using TokenStreamException			= antlr.TokenStreamException;
using TokenStreamIOException		= antlr.TokenStreamIOException;
using TokenStreamRecognitionException = antlr.TokenStreamRecognitionException;
using CharStreamException			= antlr.CharStreamException;
using CharStreamIOException			= antlr.CharStreamIOException;
using ANTLRException				= antlr.ANTLRException;
using CharScanner					= antlr.CharScanner;
using IOException					= System.IO.IOException;
using Token							= antlr.Token;
using IToken						= antlr.IToken;
using BitSet						= antlr.collections.impl.BitSet;
using NoViableAltForCharException	= antlr.NoViableAltForCharException;

namespace RallaRen.SharePoint.Search.BooleanSearch.AntlrClasses {
	using antlr;
	using RallaRen.SharePoint.Search.BooleanSearch;

	/// <summary>
	/// Token-producing rules are public m-methods; mPrefix and mLetter are protected fragments
	/// called with _createToken false, so they add characters to the current text without making
	/// tokens of their own.
	/// </summary>
	public class KeywordsLexer : antlr.CharScanner	, TokenStream
	{
		/// <summary>
		/// These codes hide the base-class constants and must stay equal to KeywordsLexerTokenTypes
		/// and to the numbers placed in the literals table.
		/// </summary>
		new public const int EOF = 1;
		new public const int NULL_TREE_LOOKAHEAD = 3;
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
		/// <summary>
		/// Every constructor chain ends in the LexerSharedInputState overload, so initialize runs
		/// once however the lexer is built.
		/// </summary>
		public KeywordsLexer(Stream ins) : this(new ByteBuffer(ins))
		{
		}

		public KeywordsLexer(TextReader r) : this(new CharBuffer(r))
		{
		}

		public KeywordsLexer(InputBuffer ib) : this(new LexerSharedInputState(ib))
		{
		}

		public KeywordsLexer(LexerSharedInputState state) : base(state)
		{
			initialize();
		}


		private void initialize()
		{
			// setCaseSensitive(false) makes character matching ignore letter case.
			caseSensitiveLiterals = false;
			setCaseSensitive(false);
			// The table's comparer ignores case, so "AND", "And" and "and" all find 4. The
			// capacity and load factor only affect hashing.
			literals = new Hashtable(100, (float) 0.4, StringComparer.CurrentCultureIgnoreCase);
			literals.Add("or", 5);
			literals.Add("and", 4);
			literals.Add("near", 7);
			literals.Add("not", 6);
		}

		override public antlr.IToken nextToken()	//throws TokenStreamException
		{
			// Each loop pass tries to produce one token; a pass that yields a skipped token or
			// recovers from an error starts over with fresh text.
			IToken theRetToken = null;
			for (;;)
			{
				antlr.IToken _token = null; int _ttype = Token.INVALID_TYPE;
				// Nothing in this class sets the commit flag to true, so every recognition error
				// below takes the skip-and-retry path.
				setCommitToPath(false);
				resetText();
				try   	// for char stream error handling
				{
					try   	// for lexical error handling
					{
						// The choice rests on one character of lookahead: three single-character
						// tokens, four whitespace characters, then the keyword start set.
						switch ( cached_LA1 )
						{
						case (char) '(':
						{
							mLPAREN(true);
							theRetToken = returnToken_;
							break;
						}
						case (char) ')':
						{
							mRPAREN(true);
							theRetToken = returnToken_;
							break;
						}
						case (char) ':':
						{
							mCOLON(true);
							theRetToken = returnToken_;
							break;
						}
						case (char) '\t': case (char) '\n': case (char) '\r': case (char) ' ':
						{
							mWhitespace(true);
							theRetToken = returnToken_;
							break;
						}
						default:
							// tokenSet_0_ is the set of characters that may begin a keyword.
							if ((tokenSet_0_.member(cached_LA1)))
							{
								mKeyword(true);
								theRetToken = returnToken_;
							}
							else if ((cached_LA1 == EOF_CHAR)) { uponEOF(); returnToken_ = makeToken(Token.EOF_TYPE); }
							else 
							{
								// A character that starts no rule is consumed and dropped without
								// a token or an error.
								consume();
								continue;
							}
							break;
						}
						// mWhitespace leaves returnToken_ null because its type becomes SKIP, so
						// whitespace never reaches the caller.
						if (null == returnToken_) continue; // found SKIP token

						_ttype = returnToken_.Type;
						// Only text equal to a literal changes type. For example, "and" becomes
						// AND (4), while "+and" or a quoted "and" keeps Keyword (13), because the
						// prefix and the quotes are part of the text.
						_ttype = testLiteralsTable(_ttype);
						returnToken_.Type = _ttype;
						return returnToken_;
					}
					catch (RecognitionException e) {
						// On a lexical error one character is discarded and lexing resumes. Text
						// already read by the failed rule produces no token.
						if (!getCommitToPath())
						{
							consume();
							continue;
						}
						throw new TokenStreamRecognitionException(e);
					}
				}
				catch (CharStreamException cse) {					// Used to throw non-RecognitionException
					// Character-stream failures are rewrapped as token-stream exceptions; an I/O
					// failure keeps its inner IOException.
					if ( cse is CharStreamIOException ) {
						throw new TokenStreamIOException(((CharStreamIOException)cse).io);
					}
					else {
						throw new TokenStreamException(cse.Message);
					}
				}  
			}                
		}
		
	public void mLPAREN(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		// _begin marks where this token's text starts in the shared buffer, so the token text is
		// exactly the characters matched by this call.
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = LPAREN;
		match('(');
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	public void mRPAREN(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = RPAREN;
		match(')');
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	public void mCOLON(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = COLON;
		match(':');
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	/// <summary>
	/// Matches one whitespace character per call; a run of spaces costs one nextToken pass per
	/// character.
	/// </summary>
	public void mWhitespace(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = Whitespace;
		{
			switch ( cached_LA1 )
			{
			case (char) ' ':
			{
				match(' ');
				break;
			}
			case (char) '\t':
			{
				match('\t');
				break;
			}
			case (char) '\n':
			{
				match('\n');
				break;
			}
			case (char) '\r':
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
		// SKIP is set only outside guessing mode, where a real token would be built.
		if (inputState.guessing==0)
		{
			_ttype = Token.SKIP;
		}
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	/// <summary>
	/// Keyword has two forms. When input begins with +, - or a quote, a trial parse decides whether
	/// a quoted phrase follows; otherwise, or if it does not, an unquoted word is tried.
	/// </summary>
	public void mKeyword(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = Keyword;
		bool synPredMatched25 = false;
		// The second-character test only checks that a character is present in the covered range;
		// the real decision is made by the trial match below.
		if (((cached_LA1=='-' || cached_LA1=='+' || cached_LA1=='"') && ((cached_LA2 >= '\u0000' && cached_LA2 <= '\ufffe'))))
		{
			// mark and guessing++ start a trial run: characters are matched to test the quoted
			// form and then rewound, so nothing is kept from this pass.
			int _m25 = mark();
			synPredMatched25 = true;
			inputState.guessing++;
			try {
				{
					{
						switch ( cached_LA1 )
						{
						case '+':
						case '-':
						{
							mPrefix(false);
							break;
						}
						case '"':
						{
							break;
						}
						default:
						{
							throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
						}
						 }
					}
					// The quoted form needs a quote after the optional prefix. With "-cat", for
					// example, the prefix is followed by c, so the predicate fails and the
					// unquoted branch handles the input.
					if ((cached_LA1=='\"'))
					{
						match('\"');
						{
							while ((tokenSet_1_.member(cached_LA1)))
							{
								{
									matchNot('"');
								}
							}
						}
						match('\"');
						{
							// A quote directly after a closing quote continues the same token, so
							// "ab""cd" lexes as one keyword holding both quoted parts.
							while ((cached_LA1=='\"'))
							{
								match('\"');
								{
									while ((tokenSet_1_.member(cached_LA1)))
									{
										{
											matchNot('"');
										}
									}
								}
								match('\"');
							}
						}
					}
					else
					{
						synPredMatched25 = false;
					}
				}
			}
			catch (RecognitionException)
			{
				// A quote that opens but cannot be matched to the end is not retried as an
				// unquoted word; it raises NoViableAltForCharException, which nextToken handles by
				// skipping a character.
				synPredMatched25 = false;
				throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
			}
			rewind(_m25);
			inputState.guessing--;
		}
		// Real match of the quoted form, repeating the trial path and this time keeping the
		// characters. For "-\"big cat\"" the token text is the prefix, both quotes and the words
		// between them.
		if ( synPredMatched25 )
		{
			{
				switch ( cached_LA1 )
				{
				case '+':
				case '-':
				{
					mPrefix(false);
					break;
				}
				case '"':
				{
					break;
				}
				default:
				{
					throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
				}
				 }
			}
			match('\"');
			{
				while ((tokenSet_1_.member(cached_LA1)))
				{
					{
						matchNot('"');
					}
				}
			}
			match('\"');
			{
				while ((cached_LA1=='\"'))
				{
					match('\"');
					{
						while ((tokenSet_1_.member(cached_LA1)))
						{
							{
								matchNot('"');
							}
						}
					}
					match('\"');
				}
			}
		}
		else if ((tokenSet_2_.member(cached_LA1))) {
			{
				if (cached_LA1=='+' || cached_LA1=='-')
				{
					mPrefix(false);
				}
				else if (!tokenSet_3_.member(cached_LA1))
				{
					throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
				}
			}
			{ // ( ... )+
				// At least one Letter-class character must follow the optional prefix, so a lone
				// "+" raises an error here.
				int _cnt31=0;
				for (;;)
				{
					if ((tokenSet_3_.member(cached_LA1)))
					{
						mLetter(false);
					}
					else
					{
						if (_cnt31 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
					}
					
					_cnt31++;
				}
			}    // ( ... )+
			{    // ( ... )*
				// After the first letters, any number of groups follow, each a + or - and one or
				// more letters. "foo-bar" is one token, while "foo-" with nothing after the sign
				// raises NoViableAltForCharException.
				for (;;)
				{
					if ((cached_LA1=='+' || cached_LA1=='-'))
					{
						mPrefix(false);
						{ // ( ... )+
							int _cnt34=0;
							for (;;)
							{
								if ((tokenSet_3_.member(cached_LA1)))
								{
									mLetter(false);
								}
								else
								{
									if (_cnt34 >= 1) { break; } else { throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn()); }
								}
								
								_cnt34++;
							}
						}    // ( ... )+
					}
					else
					{
						break;
					}
					
				}
			}    // ( ... )*
		}
		else
		{
			throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
		}
		
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	/// <summary>
	/// Consumes one + or -; the text joins the enclosing keyword because callers pass _createToken
	/// false.
	/// </summary>
	protected void mPrefix(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = Prefix;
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
			default:
			{
				throw new NoViableAltForCharException(cached_LA1, getFilename(), getLine(), getColumn());
			}
			 }
		}
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	/// <summary>
	/// Consumes one character from tokenSet_3_, the Letter class, and fails on any other.
	/// </summary>
	protected void mLetter(bool _createToken) //throws RecognitionException, CharStreamException, TokenStreamException
{
		int _ttype; antlr.IToken _token=null; int _begin=text.Length;
		_ttype = Letter;
		match(tokenSet_3_);
		if (_createToken && (null == _token) && (Token.SKIP != _ttype))
				{ _token = makeToken(_ttype);
				_token.setText(text.ToString(_begin, text.Length-_begin)); }
		returnToken_ = _token;
	}
	
	
	/// <summary>
	/// Each builder fills the same 2048 64-bit words. The four sets differ only in the first word;
	/// the remaining words follow the same fill pattern, with all words from 1024 on set to zero.
	/// </summary>
	private static long[] mk_tokenSet_0_()
	{
		long[] data = new long[2048];
		data[0]=-288233678981572097L;
		for (int i = 1; i<=1022; i++) { data[i]=-1L; }
		data[1023]=9223372036854775807L;
		for (int i = 1024; i<=2047; i++) { data[i]=0L; }
		return data;
	}
	/// <summary>
	/// Used by nextToken to decide whether the next character starts a keyword.
	/// </summary>
	public static readonly BitSet tokenSet_0_ = new BitSet(mk_tokenSet_0_());
	private static long[] mk_tokenSet_1_()
	{
		long[] data = new long[2048];
		data[0]=-17179869185L;
		for (int i = 1; i<=1022; i++) { data[i]=-1L; }
		data[1023]=9223372036854775807L;
		for (int i = 1024; i<=2047; i++) { data[i]=0L; }
		return data;
	}
	/// <summary>
	/// Characters allowed between quotes; the inner loops stop at the first character outside this
	/// set.
	/// </summary>
	public static readonly BitSet tokenSet_1_ = new BitSet(mk_tokenSet_1_());
	private static long[] mk_tokenSet_2_()
	{
		long[] data = new long[2048];
		data[0]=-288233696161441281L;
		for (int i = 1; i<=1022; i++) { data[i]=-1L; }
		data[1023]=9223372036854775807L;
		for (int i = 1024; i<=2047; i++) { data[i]=0L; }
		return data;
	}
	/// <summary>
	/// Characters allowed at the start of the unquoted keyword form.
	/// </summary>
	public static readonly BitSet tokenSet_2_ = new BitSet(mk_tokenSet_2_());
	private static long[] mk_tokenSet_3_()
	{
		long[] data = new long[2048];
		data[0]=-288277676626552321L;
		for (int i = 1; i<=1022; i++) { data[i]=-1L; }
		data[1023]=9223372036854775807L;
		for (int i = 1024; i<=2047; i++) { data[i]=0L; }
		return data;
	}
	/// <summary>
	/// The Letter class matched by mLetter and tested in the unquoted keyword loops.
	/// </summary>
	public static readonly BitSet tokenSet_3_ = new BitSet(mk_tokenSet_3_());
	}
}
