using System;
using System.Collections.Generic;
using System.IO;
using antlr;
using RallaRen.SharePoint.Search.Bases;
using RallaRen.SharePoint.Search.BooleanSearch.AntlrClasses;

namespace RallaRen.SharePoint.Search.BooleanSearch{
	/// <summary>
	/// A keyword query split by KeywordsLexer. With operators or brackets it is boolean and parses
	/// to a Lexeme tree; otherwise it is a plain list of keywords.
	/// </summary>
	public class KeywordExpression : ParserBase{
		private List<IToken> m_Tokens = new List<IToken>();
		private int m_Position;
		private bool m_AfterOperand;

		public KeywordExpression(string query) : base(query){
			KeywordsLexer lexer = new KeywordsLexer(new StringReader(query));
			for(IToken token = lexer.nextToken(); token.Type != KeywordsLexerTokenTypes.EOF; token = lexer.nextToken()){
				m_Tokens.Add(token);
			}
		}

		public bool IsQueryBoolean{
			get{
				return m_Tokens.Exists(t => t.Type != KeywordsLexerTokenTypes.Keyword && t.Type != KeywordsLexerTokenTypes.COLON);
			}
		}

		public IEnumerable<string> Keywords{
			get{
				foreach(IToken token in m_Tokens){
					if (token.Type == KeywordsLexerTokenTypes.Keyword){
						yield return token.getText();
					}
				}
			}
		}

		/// <summary>
		/// Throws ParserException for an invalid query, e.g. unbalanced brackets.
		/// </summary>
		public Lexeme GetBooleanExpressionTree(){
			ITreeNode root = BuildSyntacticTree();
			CollapseTree(root);
			return (Lexeme)root;
		}

		protected override object CreateFirstTreeNode(){
			m_Position = 0;
			m_AfterOperand = false;
			return CreateNextTreeNode();
		}

		/// <summary>
		/// An operand that follows another (a keyword, bracket or NOT after a keyword or a closing
		/// bracket) is joined to it by AND, as the keywords of a plain query are.
		/// </summary>
		protected override object CreateNextTreeNode(){
			if (m_Position >= m_Tokens.Count){
				return null;
			}
			IToken token = m_Tokens[m_Position];
			bool startsOperand = token.Type == KeywordsLexerTokenTypes.Keyword || token.Type == KeywordsLexerTokenTypes.LPAREN || token.Type == KeywordsLexerTokenTypes.NOT;
			if (m_AfterOperand && startsOperand){
				m_AfterOperand = false;
				return new Lexeme(LexemeType.And, LexemeType.And.Key);
			}
			m_Position++;
			m_AfterOperand = token.Type == KeywordsLexerTokenTypes.Keyword || token.Type == KeywordsLexerTokenTypes.RPAREN;
			switch(token.Type){
				case KeywordsLexerTokenTypes.Keyword:
					return new Lexeme(LexemeType.Keyword, token.getText());
				case KeywordsLexerTokenTypes.LPAREN:
					return new BracketLexeme(BracketLexeme.BracketType.Open);
				case KeywordsLexerTokenTypes.RPAREN:
					return new BracketLexeme(BracketLexeme.BracketType.Close);
				case KeywordsLexerTokenTypes.AND:
					return new Lexeme(LexemeType.And, LexemeType.And.Key);
				case KeywordsLexerTokenTypes.OR:
					return new Lexeme(LexemeType.Or, LexemeType.Or.Key);
				case KeywordsLexerTokenTypes.NOT:
					return new Lexeme(LexemeType.Not, LexemeType.Not.Key);
				case KeywordsLexerTokenTypes.NEAR:
					return new Lexeme(LexemeType.Near, LexemeType.Near.Key);
			}
			throw new NotSupportedException("Unexpected token " + token.getText());
		}
	}
}
