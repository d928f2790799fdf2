/*
 * Parses popularity formulas on ANTLR's LLkParser runtime. expr reads one binForm and then end of
 * input, and binForm reads formulas separated by infix operators. formula picks, by the next
 * token, a one-argument function call, a two-argument function call, a convert call, a
 * parenthesised subexpression, or a signed or unsigned variable or number. Each rule collects
 * nodes in a pooled ASTPair and hands its subtree to the caller through the inherited returnAST
 * field. No rule makes an operator the parent of its operands, and all four infix operators share
 * one precedence level.
 */
using TokenBuffer              = antlr.TokenBuffer;
using TokenStreamException     = antlr.TokenStreamException;
using TokenStreamIOException   = antlr.TokenStreamIOException;
using ANTLRException           = antlr.ANTLRException;
using LLkParser                = antlr.LLkParser;
using Token                    = antlr.Token;
using TokenStream              = antlr.TokenStream;
using RecognitionException     = antlr.RecognitionException;
using NoViableAltException     = antlr.NoViableAltException;
using MismatchedTokenException = antlr.MismatchedTokenException;
using SemanticException        = antlr.SemanticException;
using ParserSharedInputState   = antlr.ParserSharedInputState;
using BitSet                   = antlr.collections.impl.BitSet;
using ASTPair                  = antlr.ASTPair;
using ASTFactory               = antlr.ASTFactory;
using ASTArray                 = antlr.collections.impl.ASTArray;

namespace RallaRen.Longitude.PopularityRating
{
	/// <summary>
	/// Public constructors use two tokens of lookahead, though every decision below tests only
	/// LA(1).
	/// </summary>
	public 	class PopularityParser : antlr.LLkParser
	{
		/// <summary>
		/// Token type numbers, repeated with the same values in PopularityParserTokenTypes;
		/// tokenNames_ is indexed by them, and 0 and 2 are unassigned.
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
		/// <summary>
		/// DIVIDE, PLUS, MINUS and STAR must stay consecutive (28 to 31) because binForm recognises
		/// an infix operator with a single range test on these numbers.
		/// </summary>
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
		/// Names indexed by token type so a type can be shown by name; the entries at 0 and 2 keep
		/// indexes aligned with the unassigned numbers, so the array needs 41 entries, highest type
		/// 40 plus one.
		/// </summary>
		public static readonly string[] tokenNames_ = new string[] {
		  "\"<0>\"",
		@"""EOF""",
		@"""<2>""",
		@"""NULL_TREE_LOOKAHEAD""",
		@"""LPAREN""",
		@"""RPAREN""",
		@"""COMMA""",
		@"""convert""",
		@"""ASCIIStringLiteral""",
		@"""acos""",
		@"""asin""",
		@"""atan""",
		@"""ceil""",
		@"""cos""",
		@"""cosh""",
		@"""exp""",
		@"""fabs""",
		@"""floor""",
		@"""log""",
		@"""log10""",
		@"""sin""",
		@"""sinh""",
		@"""sqrt""",
		@"""tan""",
		@"""tanh""",
		@"""pow""",
		@"""atan2""",
		@"""fmod""",
		@"""DIVIDE""",
		@"""PLUS""",
		@"""MINUS""",
		@"""STAR""",
		@"""NonQuotedIdentifier""",
		@"""Real""",
		@"""Integer""",
		@"""DOT""",
		@"""Whitespace""",
		@"""Letter""",
		@"""Digit""",
		@"""Exponent""",
		@"""Number"""};
		
		/// <summary>
		/// Called from every constructor so the names table and the node factory's type limit are
		/// set before any rule runs.
		/// </summary>
		protected void initialize()
		{
			tokenNames = tokenNames_;
			initializeFactory();
		}
		
		#region constructors...
		
		protected PopularityParser(TokenBuffer tokenBuf, int k) : base(tokenBuf, k)
		{
			initialize();
		}
		
		/// <summary>
		/// The public constructors fix lookahead at 2, and the protected ones let a subclass choose
		/// k.
		/// </summary>
		public PopularityParser(TokenBuffer tokenBuf) : this(tokenBuf,2)
		{
		}
		
		protected PopularityParser(TokenStream lexer, int k) : base(lexer,k)
		{
			initialize();
		}
		
		public PopularityParser(TokenStream lexer) : this(lexer,2)
		{
		}
		
		/// <summary>
		/// Shares input state with another parser, also with lookahead 2.
		/// </summary>
		public PopularityParser(ParserSharedInputState state) : base(state,2)
		{
			initialize();
		}
		#endregion constructors...
		/// <summary>
		/// Top-level rule: one binForm followed by end of input. The EOF token is also added as a
		/// node. If any recognition error occurs here, expr_AST is never assigned and returnAST
		/// ends up null.
		/// </summary>
		public void expr() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			// The pair comes from a pool and goes back through PutInstance at the end of the rule.
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST expr_AST = null;
			
			try {      // for error handling
				// binForm leaves its subtree in returnAST, which must be read straight away
				// because the next rule call overwrites it.
				binForm();
				// A non-zero guessing level means a syntactic predicate is only being tested, so
				// subtrees are not attached.
				if (0 == inputState.guessing)
				{
					astFactory.addASTChild(currentAST, returnAST);
				}
				antlr.collections.AST tmp1_AST = null;
				// The node is built from the lookahead token before match consumes it; after
				// match, LT(1) would already be the following token.
				tmp1_AST = astFactory.create(LT(1));
				astFactory.addASTChild(currentAST, tmp1_AST);
				// Throws MismatchedTokenException when something other than end of input follows a
				// complete formula, e.g. 'a b', where binForm stops after 'a'.
				match(Token.EOF_TYPE);
				expr_AST = currentAST.root;
			}
			catch (RecognitionException ex)
			{
				// Outside a guess, the error is reported and tokens are skipped until one in
				// tokenSet_0_ appears. Inside a guess it is rethrown so the predicate fails.
				if (inputState.guessing == 0)
				{
					reportError(ex);
					recover(ex, tokenSet_0_);
				}
				else
				{
					throw;
				}
			}
			// Still null if the try block failed before the assignment.
			returnAST = expr_AST;
			// Returns the pooled pair on both the success path and the recovered-error path.
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Parses formula (infixOper formula)*. For 'a + -2 * b' it parses formula a, operator +,
		/// formula -2 (a signed variable), operator *, then formula b, and no operator binds
		/// tighter than another.
		/// </summary>
		public void binForm() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST binForm_AST = null;
			
			try {      // for error handling
				formula();
				if (0 == inputState.guessing)
				{
					astFactory.addASTChild(currentAST, returnAST);
				}
				{    // ( ... )*
					// Loops while the next token is an operator. Any other token ends binForm and
					// is left for the caller, e.g. RPAREN or COMMA inside a call, or EOF at top
					// level.
					for (;;)
					{
						// A sign right after a complete formula is always taken as an infix
						// operator. Only at the start of a formula does PLUS or MINUS become a
						// sign, through variable.
						if ((LA(1) >= DIVIDE && LA(1) <= STAR))
						{
							infixOper();
							if (0 == inputState.guessing)
							{
								astFactory.addASTChild(currentAST, returnAST);
							}
							formula();
							if (0 == inputState.guessing)
							{
								astFactory.addASTChild(currentAST, returnAST);
							}
						}
						else
						{
							break;
						}
						
					}
				}    // ( ... )*
				binForm_AST = currentAST.root;
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// tokenSet_1_ is the set used to resynchronise after a bad binForm.
					recover(ex, tokenSet_1_);
				}
				else
				{
					throw;
				}
			}
			returnAST = binForm_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Chooses an alternative from the single next token. Any other token, such as RPAREN in
		/// 'sqrt()', throws NoViableAltException, which the catch below reports before recovering.
		/// </summary>
		public void formula() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST formula_AST = null;
			
			try {      // for error handling
				// Only LA(1) is examined, so every alternative must begin with a token no other
				// alternative begins with.
				switch (LA(1))
				{
					
				case ACOS:
				case ASIN:
				case ATAN:
				case CEIL:
				case COS:
				case COSH:
				case EXP:
				case FABS:
				case FLOOR:
				case LOG:
				case LOG10:
				case SIN:
				case SINH:
				case SQRT:
				case TAN:
				case TANH:
					{
						// The function name node comes first, then LPAREN, the argument and
						// RPAREN; 'sqrt(x)' adds sqrt, (, x and ) in that order.
						oneRealArgFunction();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp4_AST = null;
						tmp4_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp4_AST);
						match(LPAREN);
						binForm();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp5_AST = null;
						tmp5_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp5_AST);
						match(RPAREN);
						formula_AST = currentAST.root;
						break;
					}
					
				case POW:
				case ATAN2:
				case FMOD:
					{
						// Two arguments separated by COMMA, each a full binForm, e.g. 'pow(a + 1,
						// 2)'.
						twoRealArgFunction();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp7_AST = null;
						tmp7_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp7_AST);
						match(LPAREN);
						binForm();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp8_AST = null;
						tmp8_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp8_AST);
						match(COMMA);
						binForm();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp9_AST = null;
						tmp9_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp9_AST);
						match(RPAREN);
						formula_AST = currentAST.root;
						break;
					}
					
				// convert takes an expression and then exactly one ASCIIStringLiteral as its
				// second argument, not a general expression.
				case CONVERT:
					{
						antlr.collections.AST tmp10_AST = null;
						tmp10_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp10_AST);
						match(CONVERT);
						antlr.collections.AST tmp11_AST = null;
						tmp11_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp11_AST);
						match(LPAREN);
						binForm();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp12_AST = null;
						tmp12_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp12_AST);
						match(COMMA);
						antlr.collections.AST tmp13_AST = null;
						tmp13_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp13_AST);
						match(ASCIIStringLiteral);
						antlr.collections.AST tmp14_AST = null;
						tmp14_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp14_AST);
						match(RPAREN);
						formula_AST = currentAST.root;
						break;
					}
					
				// Parenthesised subexpression; the parentheses themselves become nodes.
				case LPAREN:
					{
						antlr.collections.AST tmp15_AST = null;
						tmp15_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp15_AST);
						match(LPAREN);
						binForm();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						antlr.collections.AST tmp16_AST = null;
						tmp16_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp16_AST);
						match(RPAREN);
						formula_AST = currentAST.root;
						break;
					}
					
				// PLUS and MINUS here start a signed value such as '-3', not an operator.
				case PLUS:
				case MINUS:
				case NonQuotedIdentifier:
				case Real:
				case Integer:
					{
						variable();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						formula_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// tokenSet_2_ is shared with variable and variable2.
					recover(ex, tokenSet_2_);
				}
				else
				{
					throw;
				}
			}
			returnAST = formula_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// binForm calls this only when LA(1) lies between DIVIDE and STAR, so each of those four
		/// cases must stay here.
		/// </summary>
		public void infixOper() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST infixOper_AST = null;
			
			try {      // for error handling
				switch (LA(1))
				{
					
				case DIVIDE:
					{
						antlr.collections.AST tmp17_AST = null;
						tmp17_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp17_AST);
						match(DIVIDE);
						infixOper_AST = currentAST.root;
						break;
					}
					
				case PLUS:
					{
						antlr.collections.AST tmp18_AST = null;
						tmp18_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp18_AST);
						match(PLUS);
						infixOper_AST = currentAST.root;
						break;
					}
					
				case MINUS:
					{
						antlr.collections.AST tmp19_AST = null;
						tmp19_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp19_AST);
						match(MINUS);
						infixOper_AST = currentAST.root;
						break;
					}
					
				case STAR:
					{
						antlr.collections.AST tmp20_AST = null;
						tmp20_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp20_AST);
						match(STAR);
						infixOper_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// Resynchronises with tokenSet_3_ after a bad operator.
					recover(ex, tokenSet_3_);
				}
				else
				{
					throw;
				}
			}
			returnAST = infixOper_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Consumes only the function name and returns it as a single node; formula then parses the
		/// parentheses and argument. Its 16 cases mirror the names formula routes here, so a new
		/// function must be added to both switches.
		/// </summary>
		public void oneRealArgFunction() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST oneRealArgFunction_AST = null;
			
			try {      // for error handling
				switch (LA(1))
				{
					
				case ACOS:
					{
						antlr.collections.AST tmp21_AST = null;
						tmp21_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp21_AST);
						match(ACOS);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case ASIN:
					{
						antlr.collections.AST tmp22_AST = null;
						tmp22_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp22_AST);
						match(ASIN);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case ATAN:
					{
						antlr.collections.AST tmp23_AST = null;
						tmp23_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp23_AST);
						match(ATAN);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case CEIL:
					{
						antlr.collections.AST tmp24_AST = null;
						tmp24_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp24_AST);
						match(CEIL);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case COS:
					{
						antlr.collections.AST tmp25_AST = null;
						tmp25_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp25_AST);
						match(COS);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case COSH:
					{
						antlr.collections.AST tmp26_AST = null;
						tmp26_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp26_AST);
						match(COSH);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case EXP:
					{
						antlr.collections.AST tmp27_AST = null;
						tmp27_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp27_AST);
						match(EXP);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case FABS:
					{
						antlr.collections.AST tmp28_AST = null;
						tmp28_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp28_AST);
						match(FABS);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case FLOOR:
					{
						antlr.collections.AST tmp29_AST = null;
						tmp29_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp29_AST);
						match(FLOOR);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case LOG:
					{
						antlr.collections.AST tmp30_AST = null;
						tmp30_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp30_AST);
						match(LOG);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case LOG10:
					{
						antlr.collections.AST tmp31_AST = null;
						tmp31_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp31_AST);
						match(LOG10);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case SIN:
					{
						antlr.collections.AST tmp32_AST = null;
						tmp32_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp32_AST);
						match(SIN);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case SINH:
					{
						antlr.collections.AST tmp33_AST = null;
						tmp33_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp33_AST);
						match(SINH);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case SQRT:
					{
						antlr.collections.AST tmp34_AST = null;
						tmp34_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp34_AST);
						match(SQRT);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case TAN:
					{
						antlr.collections.AST tmp35_AST = null;
						tmp35_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp35_AST);
						match(TAN);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case TANH:
					{
						antlr.collections.AST tmp36_AST = null;
						tmp36_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp36_AST);
						match(TANH);
						oneRealArgFunction_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// Resynchronises with tokenSet_4_.
					recover(ex, tokenSet_4_);
				}
				else
				{
					throw;
				}
			}
			returnAST = oneRealArgFunction_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Same pattern for pow, atan2 and fmod: only the name is consumed here, and formula parses
		/// the two arguments.
		/// </summary>
		public void twoRealArgFunction() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST twoRealArgFunction_AST = null;
			
			try {      // for error handling
				switch (LA(1))
				{
					
				case POW:
					{
						antlr.collections.AST tmp37_AST = null;
						tmp37_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp37_AST);
						match(POW);
						twoRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case ATAN2:
					{
						antlr.collections.AST tmp38_AST = null;
						tmp38_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp38_AST);
						match(ATAN2);
						twoRealArgFunction_AST = currentAST.root;
						break;
					}
					
				case FMOD:
					{
						antlr.collections.AST tmp39_AST = null;
						tmp39_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp39_AST);
						match(FMOD);
						twoRealArgFunction_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// Shares tokenSet_4_ with oneRealArgFunction.
					recover(ex, tokenSet_4_);
				}
				else
				{
					throw;
				}
			}
			returnAST = twoRealArgFunction_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Optional sign followed by one operand; a sign becomes its own node ahead of the operand,
		/// so '+x' gives +, x. Only one sign is accepted: in '--x' the second MINUS reaches
		/// variable2 and is reported there.
		/// </summary>
		public void variable() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST variable_AST = null;
			
			try {      // for error handling
				switch (LA(1))
				{
					
				case NonQuotedIdentifier:
				case Real:
				case Integer:
					{
						// Without a sign, the operand alone is the result.
						variable2();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						variable_AST = currentAST.root;
						break;
					}
					
				case MINUS:
					{
						antlr.collections.AST tmp40_AST = null;
						tmp40_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp40_AST);
						match(MINUS);
						variable2();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						variable_AST = currentAST.root;
						break;
					}
					
				case PLUS:
					{
						antlr.collections.AST tmp41_AST = null;
						tmp41_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp41_AST);
						match(PLUS);
						variable2();
						if (0 == inputState.guessing)
						{
							astFactory.addASTChild(currentAST, returnAST);
						}
						variable_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					// Uses the same set as formula, since a variable is the last part of a formula
					// alternative and ends where that formula ends.
					recover(ex, tokenSet_2_);
				}
				else
				{
					throw;
				}
			}
			returnAST = variable_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		/// <summary>
		/// Leaf rule: one identifier, real or integer token becomes one node; its text is not
		/// converted to a number here.
		/// </summary>
		public void variable2() //throws RecognitionException, TokenStreamException
{
			
			returnAST = null;
			ASTPair currentAST = ASTPair.GetInstance();
			antlr.collections.AST variable2_AST = null;
			
			try {      // for error handling
				switch (LA(1))
				{
					
				case NonQuotedIdentifier:
					{
						antlr.collections.AST tmp42_AST = null;
						tmp42_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp42_AST);
						match(NonQuotedIdentifier);
						variable2_AST = currentAST.root;
						break;
					}
					
				case Real:
					{
						antlr.collections.AST tmp43_AST = null;
						tmp43_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp43_AST);
						match(Real);
						variable2_AST = currentAST.root;
						break;
					}
					
				case Integer:
					{
						antlr.collections.AST tmp44_AST = null;
						tmp44_AST = astFactory.create(LT(1));
						astFactory.addASTChild(currentAST, tmp44_AST);
						match(Integer);
						variable2_AST = currentAST.root;
						break;
					}
					
				default:
					{
						throw new NoViableAltException(LT(1), getFilename());
					}
					
				}
			}
			catch (RecognitionException ex)
			{
				if (inputState.guessing == 0)
				{
					reportError(ex);
					recover(ex, tokenSet_2_);
				}
				else
				{
					throw;
				}
			}
			returnAST = variable2_AST;
			ASTPair.PutInstance(currentAST);
		}
		
		
		/// <summary>
		/// Creates a factory only if none is set, then applies the node type limit in either case.
		/// </summary>
		private void  initializeFactory()
		{
		  if (astFactory == null)
			{
				astFactory = new ASTFactory();
			}
			initializeASTFactory( astFactory);
		}
		/// <summary>
		/// 40 is the highest token type declared above (Number), so this limit must rise if a token
		/// type is added.
		/// </summary>
		public static void  initializeASTFactory(antlr.ASTFactory factory)
		{
			factory.setMaxNodeType(40);
		}
		
		/// <summary>
		/// Each mk_tokenSet_* method returns the two 64-bit words backing a BitSet in which bit n
		/// marks token type n. Two words cover types 0 to 127, more than the 40 in use. The sets
		/// are handed to recover by the rules above.
		/// </summary>
		private static long[] mk_tokenSet_0_()
		{
			long[] data = new long[]{2L, 0L};
			return data;
		}
		/// <summary>
		/// Static readonly, so each set is built once and shared by every parser instance.
		/// </summary>
		public static readonly BitSet tokenSet_0_ = new BitSet(mk_tokenSet_0_());
		private static long[] mk_tokenSet_1_()
		{
			long[] data = new long[]{98L, 0L};
			return data;
		}
		public static readonly BitSet tokenSet_1_ = new BitSet(mk_tokenSet_1_());
		private static long[] mk_tokenSet_2_()
		{
			long[] data = new long[]{4026531938L, 0L};
			return data;
		}
		public static readonly BitSet tokenSet_2_ = new BitSet(mk_tokenSet_2_());
		private static long[] mk_tokenSet_3_()
		{
			long[] data = new long[]{31943818896L, 0L};
			return data;
		}
		public static readonly BitSet tokenSet_3_ = new BitSet(mk_tokenSet_3_());
		private static long[] mk_tokenSet_4_()
		{
			long[] data = new long[]{16L, 0L};
			return data;
		}
		public static readonly BitSet tokenSet_4_ = new BitSet(mk_tokenSet_4_());
		
	}
}
