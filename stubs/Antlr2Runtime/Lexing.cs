// Stands in for the ANTLR 2 C# runtime (namespace antlr): tokens, character input and the
// CharScanner base class of the generated lexers in RallaRen.Longitude.Common (KeywordsLexer, PopularityLexer).
// Written from those callers: it buffers the input, keeps one- and two-character lookahead
// (lower-cased when the lexer is case-insensitive), collects the token text in its original
// case, supports mark/rewind for syntactic predicates and looks token text up in the literals table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BitSet = antlr.collections.impl.BitSet;

namespace antlr
{
	public interface IToken
	{
		int Type { get; set; }
		string getText();
		void setText(string text);
		int getLine();
		int getColumn();
	}

	public class Token : IToken
	{
		public const int INVALID_TYPE = 0;
		public const int EOF_TYPE = 1;
		public const int SKIP = -1;

		private string m_Text;
		private int m_Line, m_Column;

		public Token(int type, string text, int line, int column)
		{
			Type = type; m_Text = text; m_Line = line; m_Column = column;
		}

		public int Type { get; set; }
		public string getText() { return m_Text; }
		public void setText(string text) { m_Text = text; }
		public int getLine() { return m_Line; }
		public int getColumn() { return m_Column; }
		public override string ToString() { return "[\"" + m_Text + "\",<" + Type + ">]"; }
	}

	public interface TokenStream
	{
		IToken nextToken();
	}

	/// <summary>Characters read on demand from a source and kept, so a mark can be rewound to.</summary>
	public class InputBuffer
	{
		private readonly Func<int> m_Read;
		private readonly List<char> m_Chars = new List<char>();
		private bool m_End;
		internal int position;

		public InputBuffer(Func<int> read) { m_Read = read; }

		/// <summary>The character i places ahead (1 = next), or EOF_CHAR past the end.</summary>
		public char LA(int i)
		{
			int index = position + i - 1;
			while (!m_End && m_Chars.Count <= index)
			{
				int c;
				try { c = m_Read(); }
				catch (IOException e) { throw new CharStreamIOException(e); }
				if (c < 0) m_End = true; else m_Chars.Add((char)c);
			}
			return index < m_Chars.Count ? m_Chars[index] : CharScanner.EOF_CHAR;
		}

		internal void LineAndColumn(int pos, out int line, out int column)
		{
			line = 1; column = 1;
			for (int i = 0; i < pos && i < m_Chars.Count; i++)
			{
				if (m_Chars[i] == '\n') { line++; column = 1; } else column++;
			}
		}
	}

	public class CharBuffer : InputBuffer
	{
		public CharBuffer(TextReader reader) : base(reader.Read) { }
	}

	public class ByteBuffer : InputBuffer
	{
		public ByteBuffer(Stream stream) : base(stream.ReadByte) { }
	}

	public class LexerSharedInputState
	{
		public InputBuffer input;
		public int guessing;
		public string filename;

		public LexerSharedInputState(InputBuffer input) { this.input = input; }
	}

	/// <summary>Sent in place of the lexer when hidden tokens are to be filtered; the callers only name it.</summary>
	public class TokenStreamHiddenTokenFilter
	{
	}

	public abstract class CharScanner : TokenStream
	{
		public const char EOF_CHAR = '\uFFFF';

		protected LexerSharedInputState inputState;
		protected StringBuilder text = new StringBuilder();
		protected IToken returnToken_;
		protected Hashtable literals;
		protected bool caseSensitiveLiterals = true;
		protected char cached_LA1;
		protected char cached_LA2;
		private bool m_CaseSensitive = true;
		private bool m_CommitToPath;
		private int m_TokenStart;

		protected CharScanner(LexerSharedInputState state)
		{
			inputState = state;
			refreshLookahead();
		}

		public abstract IToken nextToken();

		public void setCaseSensitive(bool t) { m_CaseSensitive = t; refreshLookahead(); }
		public void setCommitToPath(bool commit) { m_CommitToPath = commit; }
		public bool getCommitToPath() { return m_CommitToPath; }
		public string getFilename() { return inputState.filename; }

		public int getLine() { int l, c; inputState.input.LineAndColumn(inputState.input.position, out l, out c); return l; }
		public int getColumn() { int l, c; inputState.input.LineAndColumn(inputState.input.position, out l, out c); return c; }

		public virtual void uponEOF() { }

		public void resetText()
		{
			text.Length = 0;
			m_TokenStart = inputState.input.position;
		}

		protected virtual IToken makeToken(int type)
		{
			int line, column;
			inputState.input.LineAndColumn(m_TokenStart, out line, out column);
			return new Token(type, null, line, column);
		}

		/// <summary>Moves past the next character, adding it in its original case to the token text unless guessing.</summary>
		public virtual void consume()
		{
			if (inputState.guessing == 0)
			{
				text.Append(inputState.input.LA(1));
			}
			inputState.input.position++;
			refreshLookahead();
		}

		public int mark() { return inputState.input.position; }

		public void rewind(int pos)
		{
			inputState.input.position = pos;
			refreshLookahead();
		}

		public void match(char c)
		{
			if (cached_LA1 != c) throw new MismatchedCharException("'" + c + "'", cached_LA1, getFilename(), getLine(), getColumn());
			consume();
		}

		public void match(BitSet b)
		{
			if (!b.member(cached_LA1)) throw new MismatchedCharException("a character of the set", cached_LA1, getFilename(), getLine(), getColumn());
			consume();
		}

		public void matchNot(char c)
		{
			if (cached_LA1 == c || cached_LA1 == EOF_CHAR) throw new MismatchedCharException("anything but '" + c + "'", cached_LA1, getFilename(), getLine(), getColumn());
			consume();
		}

		public void matchRange(char from, char to)
		{
			if (cached_LA1 < from || cached_LA1 > to) throw new MismatchedCharException("'" + from + "'..'" + to + "'", cached_LA1, getFilename(), getLine(), getColumn());
			consume();
		}

		/// <summary>The literal's token type when the current token text is in the literals table, else ttype.</summary>
		public int testLiteralsTable(int ttype)
		{
			if (literals == null) return ttype;
			string s = text.ToString();
			object literal = literals[caseSensitiveLiterals ? s : s.ToLowerInvariant()];
			return literal == null ? ttype : (int)literal;
		}

		private void refreshLookahead()
		{
			cached_LA1 = lookahead(1);
			cached_LA2 = lookahead(2);
		}

		private char lookahead(int i)
		{
			char c = inputState.input.LA(i);
			return m_CaseSensitive || c == EOF_CHAR ? c : char.ToLowerInvariant(c);
		}
	}
}

namespace antlr.collections.impl
{
	/// <summary>A set of small non-negative integers (characters or token types), bit n of the words standing for n.</summary>
	public class BitSet
	{
		private readonly long[] m_Bits;

		public BitSet(long[] bits) { m_Bits = bits; }

		public bool member(int el)
		{
			int word = el >> 6;
			return el >= 0 && word < m_Bits.Length && (m_Bits[word] & (1L << (el & 63))) != 0;
		}
	}
}
