// Stands in for the ANTLR 2 C# runtime (namespace antlr): the LLkParser base class, its token
// buffer and the flat AST building used by the generated PopularityParser of RallaRen.Longitude.Common. Written from
// that caller: tokens are pulled from the lexer on demand for k-token lookahead, rule methods add
// nodes to an ASTPair (the first node is the root, the rest its next siblings), and an error is
// reported and skipped up to the rule's follow set.
using System;
using System.Collections.Generic;
using antlr.collections;
using BitSet = antlr.collections.impl.BitSet;

namespace antlr
{
	/// <summary>Lookahead buffer over a token stream.</summary>
	public class TokenBuffer
	{
		private readonly TokenStream m_Input;
		private readonly List<IToken> m_Queue = new List<IToken>();

		public TokenBuffer(TokenStream input) { m_Input = input; }

		public IToken LT(int i)
		{
			while (m_Queue.Count < i)
			{
				IToken last = m_Queue.Count > 0 ? m_Queue[m_Queue.Count - 1] : null;
				// Past the end the lexer keeps answering EOF; keep the one we have.
				m_Queue.Add(last != null && last.Type == Token.EOF_TYPE ? last : m_Input.nextToken());
			}
			return m_Queue[i - 1];
		}

		public int LA(int i) { return LT(i).Type; }

		public void consume()
		{
			if (m_Queue.Count == 0) LT(1);
			m_Queue.RemoveAt(0);
		}
	}

	public class ParserSharedInputState
	{
		public TokenBuffer input;
		public int guessing;
		public string filename;
	}

	public abstract class LLkParser
	{
		protected ParserSharedInputState inputState;
		protected string[] tokenNames;
		protected ASTFactory astFactory;
		protected AST returnAST;
		private readonly int m_K;

		protected LLkParser(ParserSharedInputState state, int k) { inputState = state; m_K = k; }
		protected LLkParser(TokenBuffer tokenBuf, int k) : this(new ParserSharedInputState { input = tokenBuf }, k) { }
		protected LLkParser(TokenStream lexer, int k) : this(new TokenBuffer(lexer), k) { }

		public AST getAST() { return returnAST; }
		public string getFilename() { return inputState.filename; }

		public IToken LT(int i) { return inputState.input.LT(i); }
		public int LA(int i) { return inputState.input.LA(i); }
		public void consume() { inputState.input.consume(); }

		public void match(int t)
		{
			if (LA(1) != t) throw new MismatchedTokenException(tokenNames, LT(1), t, getFilename());
			consume();
		}

		public virtual void reportError(RecognitionException ex)
		{
			Console.Error.WriteLine(ex.Message);
		}

		/// <summary>Skips the offending token and then every token up to one in the follow set (or the end).</summary>
		public virtual void recover(RecognitionException ex, BitSet tokenSet)
		{
			consume();
			while (LA(1) != Token.EOF_TYPE && !tokenSet.member(LA(1)))
			{
				consume();
			}
		}
	}

	/// <summary>A tree being built by a rule: its root and the last child added.</summary>
	public class ASTPair
	{
		public AST root;
		public AST child;

		public static ASTPair GetInstance() { return new ASTPair(); }
		public static void PutInstance(ASTPair p) { }
	}

	public class CommonAST : AST
	{
		private string m_Text;
		private AST m_NextSibling;

		public int Type { get; set; }
		public string getText() { return m_Text; }
		public void setText(string text) { m_Text = text; }
		public AST getNextSibling() { return m_NextSibling; }
		public void setNextSibling(AST n) { m_NextSibling = n; }
		public override string ToString() { return m_Text; }
	}

	public class ASTFactory
	{
		private int m_MaxNodeType;

		public void setMaxNodeType(int t) { m_MaxNodeType = t; }

		public AST create(IToken tok)
		{
			if (tok == null) return null;
			CommonAST node = new CommonAST();
			node.Type = tok.Type;
			node.setText(tok.getText());
			return node;
		}

		/// <summary>Appends child (and any siblings it carries) after the current child, or makes it the root of an empty pair.</summary>
		public void addASTChild(ASTPair currentAST, AST child)
		{
			if (child == null) return;
			if (currentAST.root == null) currentAST.root = child;
			else currentAST.child.setNextSibling(child);
			currentAST.child = child;
			while (currentAST.child.getNextSibling() != null) currentAST.child = currentAST.child.getNextSibling();
		}
	}
}

namespace antlr.collections
{
	public interface AST
	{
		int Type { get; set; }
		string getText();
		void setText(string text);
		AST getNextSibling();
		void setNextSibling(AST n);
	}
}

namespace antlr.collections.impl
{
	/// <summary>Named by the generated parser's usings only.</summary>
	public class ASTArray
	{
	}
}
