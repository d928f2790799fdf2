// Stands in for the ANTLR 2 C# runtime (namespace antlr): the exception types the generated
// lexers and parsers of RallaRen.Longitude.Common throw and catch. Written from those callers.
using System;
using System.IO;

namespace antlr
{
	public class ANTLRException : Exception
	{
		public ANTLRException(string message) : base(message) { }
		public ANTLRException(string message, Exception inner) : base(message, inner) { }
	}

	public class RecognitionException : ANTLRException
	{
		/// <summary>
		/// ANTLR 2's RecognitionException keeps fileName, line and column as fields and adds them
		/// only in ToString, but this stub keeps none of them and writes them into Message instead;
		/// a SemanticException, for example, reads "line -1:-1: " and then its text.
		/// </summary>
		public RecognitionException(string message, string fileName, int line, int column)
			: base(string.Format("{0}line {1}:{2}: {3}", fileName == null ? "" : fileName + ":", line, column, message)) { }
	}

	public class NoViableAltForCharException : RecognitionException
	{
		public NoViableAltForCharException(char c, string fileName, int line, int column)
			: base(c == CharScanner.EOF_CHAR ? "unexpected end of input" : "unexpected char: '" + c + "'", fileName, line, column) { }
	}

	public class MismatchedCharException : RecognitionException
	{
		public MismatchedCharException(string expected, char found, string fileName, int line, int column)
			: base(string.Format("expecting {0}, found '{1}'", expected, found == CharScanner.EOF_CHAR ? "EOF" : found.ToString()), fileName, line, column) { }
	}

	public class NoViableAltException : RecognitionException
	{
		public NoViableAltException(IToken token, string fileName)
			: base("unexpected token: " + token.getText(), fileName, token.getLine(), token.getColumn()) { }
	}

	public class MismatchedTokenException : RecognitionException
	{
		public MismatchedTokenException(string[] tokenNames, IToken token, int expecting, string fileName)
			: base(string.Format("expecting {0}, found '{1}'", tokenNames != null && expecting < tokenNames.Length ? tokenNames[expecting] : expecting.ToString(), token.getText()), fileName, token.getLine(), token.getColumn()) { }
	}

	public class SemanticException : RecognitionException
	{
		public SemanticException(string message) : base(message, null, -1, -1) { }
	}

	public class CharStreamException : ANTLRException
	{
		public CharStreamException(string message) : base(message) { }
	}

	public class CharStreamIOException : CharStreamException
	{
		public IOException io;
		public CharStreamIOException(IOException io) : base(io.Message) { this.io = io; }
	}

	public class TokenStreamException : ANTLRException
	{
		public TokenStreamException(string message) : base(message) { }
		public TokenStreamException(string message, Exception inner) : base(message, inner) { }
	}

	public class TokenStreamIOException : TokenStreamException
	{
		public TokenStreamIOException(IOException io) : base(io.Message, io) { }
	}

	public class TokenStreamRecognitionException : TokenStreamException
	{
		public RecognitionException recog;
		public TokenStreamRecognitionException(RecognitionException re) : base(re.Message, re) { recog = re; }
	}
}
