/*
 * Names the control characters that mark images, cells, breaks, fields, hyphens and spaces in Word
 * text, and classifies characters with static predicates. IsParagraphSeparator builds on IsHandled
 * and IsSpace, so a character that either of those accepts is never a separator.
 */
using System;

namespace RallaRen
{
	/// <summary>
	/// Class for storing Ascii codes
	/// </summary>
	internal static class AsciiCode
	{
		public const char InlineImage = (Char)0x01;
		public const char CellOrRow = (Char)0x07;
		public const char FloatingDrawing = (Char)0x08;
		public const char VerticalTab = (Char)0x0B;
		public const char PageOrSectionBreak = (Char)0x0C;
		public const char ParagraphEnd = (Char)0x0D;
		public const char ColumnBreak = (Char)0x0E;
		public const char FieldBegin = (Char)0x13;
		public const char FieldSeparator = (Char)0x14;
		public const char FieldEnd = (Char)0x15;
		public const char BreakingHyphen = (Char)0x04;
		public const char Tab = (Char)0x09;
		public const char NonBreakingHyphen = (Char)0x1E;
		public const char NonRequiredHyphen = (Char)0x1F;
		public const char Space = (Char)0x20;
		public const char NonBreakingSpace = (Char)0xA0;
		// Other names the parsers use for the same marks.
		public const char BEL = CellOrRow;
		public const char CellMark = CellOrRow;
		public const char CR = ParagraphEnd;
		public const char ByteBreak = PageOrSectionBreak;
		/// <summary>A line feed inside the text (not a Word mark).</summary>
		public const char LineBreakFromText = '\n';

		/// <summary>
		/// True only for the inline image, cell/row and floating drawing marks.
		/// </summary>
		public static bool IsHandled(char ch)
		{
			switch (ch)
			{
				case InlineImage:
				case CellOrRow:
				case FloatingDrawing:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Counts tab, space, the non-breaking space and all three hyphen marks as spaces.
		/// </summary>
		public static bool IsSpace(char ch)
		{
			switch (ch)
			{
				case BreakingHyphen:
				case Tab:
				case NonBreakingHyphen:
				case NonRequiredHyphen:
				case Space:
				case NonBreakingSpace:
					return true;
			}
			return false;
		}

		public static bool IsTab(char ch)
		{
			return ch == Tab;
		}

		/// <summary>
		/// Checks the handled and space sets first, then accepts 0x0B, 0x0C, 0x0D, 0x0E and any
		/// remaining code below '\n'. For example, 0x05 gives true, 0x07 and 0x09 give false
		/// because the earlier checks claim them, and '\n' itself gives false.
		/// </summary>
		public static bool IsParagraphSeparator(char ch)
		{
			if (IsHandled(ch) || IsSpace(ch))
				return false;

			switch (ch)
			{
				case VerticalTab:
				case PageOrSectionBreak:
				case ParagraphEnd:
				case ColumnBreak:
					return true;

				default:
					if (ch < '\n')
						return true;
					break;
			}
			return false;
		}

		/// <summary>
		/// Rejects every code up to 0x1F, tab and paragraph marks included, and also 0xFFFF; space
		/// (0x20) and everything above it is valid.
		/// </summary>
		public static bool IsValidChar(char c)
		{
			return c > 0x1f && c != 0xffff;
		}
	}
}
