/*
 * Splits one run of text into successive TextLayoutPart pieces that each fit an available width.
 * The constructor turns whitespace into plain spaces, may swap the font for some scripts, and
 * fixes the ascent and descent that every part shares. Callers then call Next or GetNextWordPart
 * repeatedly, and both advance the shared cursor m_crtIdx; HasMore and TextLeft report what
 * remains. m_firstOnLine carries over between calls to Next and decides whether a word too wide
 * for the width is cut or deferred to the next part. Without wrapping, the whole remainder comes
 * back as one part.
 */
using System;
using System.Drawing;
using System.Text;

namespace RallaRen.LayoutEngine
{
	internal class LineBreakingAlgorithm
	{
		private readonly bool m_fontModified;
		private string m_text;
		/// <summary>
		/// Index into m_text of the next character to hand out. Reading methods advance it, and
		/// cutting steps it back.
		/// </summary>
		private int m_crtIdx;
		private float m_availableWidth;
		private SizeF m_spaceSize;
		private TextMetrics overridePolicy;
		/// <summary>
		/// When true, a word that alone exceeds the width is cut at a character instead of being
		/// deferred to the next part.
		/// </summary>
		private bool m_firstOnLine;
		private bool m_preventBreakBefore;
		private Boolean m_collapseAdjacentSpaces;
		private Boolean m_wrap;
		private readonly LayoutFont _layoutFont;
		private InlineMetrics m_metrics;
		/// <summary>
		/// Extra width that the text's final word must leave free; earlier words are checked
		/// against the available width alone.
		/// </summary>
		private float m_wordTailWidth;

		public LineBreakingAlgorithm(string text, float availableWidth, bool firstOnLine, bool preventBreakBefore,
						Boolean collapseAdjacentSpaces, Boolean wrap, Font font, SizeF spaceSize, float wordTailWidth)
		{
			// This overload measures with no horizontal scale, no letter spacing and no
			// TextMetrics override.
			_layoutFont = new LayoutFont(font, 1.0f, 0f);
			// NormalizeText may replace _layoutFont, so the metrics below are computed afterwards
			// and describe the substituted font.
			m_text = NormalizeText(text, ref _layoutFont, out m_fontModified);
			m_availableWidth = availableWidth;
			m_firstOnLine = firstOnLine;
			m_preventBreakBefore = preventBreakBefore;
			overridePolicy = null;
			m_wrap = wrap;
			m_collapseAdjacentSpaces = collapseAdjacentSpaces;
			m_metrics = new InlineMetrics(LayoutInfo.GetFontAscent(_layoutFont.Font, null),
										  LayoutInfo.GetFontDescent(_layoutFont.Font, null));

			m_spaceSize = spaceSize;
			m_wordTailWidth = wordTailWidth;
		}

		public LineBreakingAlgorithm(string text, float availableWidth, bool firstOnLine, bool preventBreakBefore, 
			Boolean collapseAdjacentSpaces, Boolean wrap, LayoutFont layoutFont, SizeF spaceSize, TextMetrics policy, float wordTailWidth, InlineMetrics? metrics = null)
		{
			_layoutFont = layoutFont;
			m_text = NormalizeText(text, ref _layoutFont, out m_fontModified);
			m_availableWidth = availableWidth;
			m_firstOnLine = firstOnLine;
			m_preventBreakBefore = preventBreakBefore;
			overridePolicy = policy;
			m_wrap = wrap;
			m_collapseAdjacentSpaces = collapseAdjacentSpaces;
			// Metrics passed in are used as given, even when NormalizeText substituted the font.
			m_metrics = metrics ?? new InlineMetrics(LayoutInfo.GetFontAscent(this._layoutFont.Font, policy), 
													 LayoutInfo.GetFontDescent(this._layoutFont.Font, policy));
			m_spaceSize = spaceSize;
			m_wordTailWidth = wordTailWidth;
		}

		public TextLayoutPart Next()
		{
			if (!HasMore())
				return null;

			if (m_collapseAdjacentSpaces)
				return NextCollapsed();

			return NextUncollapsed();
		}

		/// <summary>
		/// Returns one run starting at the cursor: the whitespace run if there is one, otherwise
		/// the following non-whitespace run, and null at the end. With collapsing, a whitespace run
		/// shrinks to one space, though the cursor still moves past all of it. With cutToFitWidth,
		/// the run is trimmed to fit.
		/// </summary>
		public TextLayoutPart GetNextWordPart(Boolean cutToFitWidth = false)
		{
			int idx = m_crtIdx;
			SkipWhitespaces();
			int end = m_crtIdx;

			if (end > idx) //whitespace characters have been found
			{
				string toBreak = m_text.Substring(idx, end - idx);
				if (m_collapseAdjacentSpaces) //multiple succesive whitespaces will be replaced with just one
					toBreak = toBreak.Substring(0, 1);

				if (!cutToFitWidth)
					return CreateLayoutPart(toBreak, true);
				
				return CutToFitWidth(toBreak, true);
			}

			SkipNotWhitespaces();
			end = m_crtIdx;
			if (end > idx)
			{
				string toBreak = m_text.Substring(idx, end - idx);
				
				if (!cutToFitWidth)
					return CreateLayoutPart(toBreak, false);
				
				return CutToFitWidth(toBreak, false);
			}
			return null;
		}

		/// <summary>
		/// Drops characters from the end until the width fits or one character remains, stepping
		/// the cursor back for each so the dropped characters come back on the next call. Example:
		/// six characters of 10 each with 35 available shrink to three (width 30), and the cursor
		/// moves back 3. A one-character run is kept even if it is too wide.
		/// </summary>
		private TextLayoutPart CutToFitWidth(String text, Boolean isWhitespace)
		{
			float w = CalculateTextWidth(text, isWhitespace);

			while (w > m_availableWidth && text.Length >= 2)
			{
				text = text.Remove(text.Length - 1);
				m_crtIdx--;
				w = CalculateTextWidth(text, isWhitespace);
			}

			return new TextLayoutPart(text, new SizeF(w, m_spaceSize.Height), m_metrics, false)
			{
				FontName = (m_fontModified ? _layoutFont.Font.FontFamily.Name : null),
				IsWhitespace = isWhitespace
			};
		}

		private float CalculateTextWidth(String text, Boolean isWhitespace)
		{
			// A single whitespace character uses the caller's space width instead of a
			// measurement.
			if (isWhitespace && text.Length == 1)
				return m_spaceSize.Width;
			
			return LayoutInfo.MeasureText(text, _layoutFont, overridePolicy).Width;
		}

		private TextLayoutPart CreateLayoutPart(String text, Boolean isWhitespace)
		{
			float w = CalculateTextWidth(text, isWhitespace);
			return new TextLayoutPart(text, new SizeF(w, m_spaceSize.Height), m_metrics, false)
			{
				FontName = (m_fontModified ? _layoutFont.Font.FontFamily.Name : null),
				IsWhitespace = isWhitespace
			};
		}

		public string TextLeft()
		{
			// Returns the rest of the normalized text from the cursor, not the rest of the
			// original text.
			if (m_text.Length == 0 || !HasMore())
				return string.Empty;

			return m_text.Substring(m_crtIdx);
		}

		public bool HasMore()
		{
			return m_crtIdx < m_text.Length;
		}
		private TextLayoutPart NextCollapsed()
		{
			StringBuilder res = new StringBuilder();
			float newWidth = 0;
			int length = m_text.Length;
			int idx = m_crtIdx;

			// No wrapping: the rest of the text is measured as one part, the cursor moves to the
			// end, and the next call starts a new line.
			if (!m_wrap)
			{
				string[] splited = m_text.Substring(m_crtIdx, m_text.Length - m_crtIdx)
					.Split(new char[] { ' ', '\t' });
				StringBuilder word = new StringBuilder();
				foreach (string str in splited)
				{
					word.Append(str);
					word.Append(' ');
				}
				word.Remove(word.Length - 1, 1);
				SizeF _size = LayoutInfo.MeasureText(word.ToString(), _layoutFont, overridePolicy);
				newWidth = _size.Width;
				m_crtIdx = m_text.Length;
				m_firstOnLine = true;
				return new TextLayoutPart(word.ToString(), new SizeF(newWidth, m_spaceSize.Height), m_metrics, false)
				{
					FontName = (m_fontModified ? _layoutFont.Font.FontFamily.Name : null)
				};
			}

			// Each word gets a leading space unless it opens the line or the text. A word is
			// accepted if the running width still fits, and the text's last word must also leave
			// m_wordTailWidth free. Example: with 50 available, "foo" measures 30 and " bar"
			// measures 40, so 30 is accepted and 70 is not.
			while (m_crtIdx < length)
			{
				SkipWhitespaces();
				idx = m_crtIdx;
				SkipNotWhitespaces();

				int end = m_crtIdx;
				if (end > idx)
				{
					string word = m_text.Substring(idx, end - idx);

					StringBuilder wordBuilder = new StringBuilder(word);
					StringBuilder newStrBuilder = new StringBuilder();
					if (!m_firstOnLine && idx != 0)
					{
						wordBuilder = new StringBuilder();
						wordBuilder.Append(' ');
						wordBuilder.Append(word);
					}
					newStrBuilder.Append(res);
					newStrBuilder.Append(wordBuilder);
					SizeF size = LayoutInfo.MeasureText(wordBuilder.ToString(), _layoutFont, overridePolicy);
					float candidateWidth = newWidth + size.Width;
					bool isLast = candidateWidth <= this.m_availableWidth;
					if (end == length)
						isLast = candidateWidth + m_wordTailWidth <= this.m_availableWidth;
					if (isLast)
					{
						res = new StringBuilder();
						res.Append(newStrBuilder);
						newWidth = candidateWidth;
						m_firstOnLine = false;
					}
					else
					{
						// A first word that is too wide on its own is shortened one character at a
						// time from its end, and it ends the part.
						if (m_firstOnLine && newWidth == 0.0f)
						{
							// m_firstOnLine is true here, so the limit is always idx + 1 and at
							// least one character is kept.
							int limit = m_firstOnLine ? idx + 1 : idx;
							while ((candidateWidth > m_availableWidth) && (m_crtIdx != limit))
							{
								m_crtIdx--;
								SizeF sizeInLoop = LayoutInfo.MeasureText(m_text.Substring(idx, m_crtIdx - idx), _layoutFont, overridePolicy);
								candidateWidth = sizeInLoop.Width;
							}
							res.Append(m_text.Substring(idx, m_crtIdx - idx));
							newWidth = candidateWidth;
							m_firstOnLine = true;
							break;
						}
						// Otherwise the cursor goes back to the whitespace before the rejected
						// word, so the next call starts a fresh line with that word; in the
						// example the cursor returns to index 3.
						m_crtIdx = idx == 0 ? 0 : idx - 1;
						m_firstOnLine = true;
						break;
					}
				}
			}
			// A cursor resting on whitespace, or text ending in whitespace, adds one space and its
			// width to the part. The example yields "foo ", and the next call, now first on its
			// line, yields "bar" with no leading space.
			if (m_crtIdx != -1 && m_crtIdx != length && IsWhiteSpace(m_text[m_crtIdx]) ||
				(m_crtIdx == length && m_crtIdx != 0 && IsWhiteSpace(m_text[m_crtIdx - 1]) && !res.ToString().EndsWith(" ")))
			{
				res.Append(' ');
				newWidth += m_spaceSize.Width;
			}
			
			// The result is null only when nothing was accumulated.
			return string.IsNullOrEmpty(res.ToString()) ? null : new TextLayoutPart(res.ToString(),
				new SizeF(newWidth, m_spaceSize.Height), this.m_metrics,
				false)
			{
				FontName = (this.m_fontModified ? _layoutFont.Font.FontFamily.Name : null)
			};
		}
		private TextLayoutPart NextUncollapsed()
		{
			string crtStr = string.Empty;
			float newWidth = 0;
			string word;
			StringBuilder wordBuilder;
			int length = m_text.Length;
			// No wrapping: the rest of the text is returned as one part, whitespace included, and
			// the cursor moves to the end.
			if (!m_wrap)
			{				
				string remainingText = m_text.Substring(m_crtIdx, m_text.Length - m_crtIdx);
				SizeF size = LayoutInfo.MeasureText(remainingText, _layoutFont, overridePolicy);
				newWidth = size.Width;
				m_crtIdx = m_text.Length;
				m_firstOnLine = true;
				return new TextLayoutPart(remainingText, new SizeF(newWidth, m_spaceSize.Height), m_metrics, false)
				{
					FontName = (m_fontModified ? _layoutFont.Font.FontFamily.Name : null)
				};
			}
			// Each word is taken together with the whitespace in front of it, starting at tempidx,
			// so the original spacing stays in the part; skipping any whitespace clears
			// m_firstOnLine. Example: in "ab  cd" with 50 available, "ab" measures 20 and "  cd"
			// measures 40, so "ab" fits and a total of 60 does not.
			while (m_crtIdx < length)
			{
				int tempidx = m_crtIdx;
				SkipWhitespaces();
				if (tempidx != m_crtIdx)
					m_firstOnLine = false;
				int startIdx = m_crtIdx;
				SkipNotWhitespaces();
				int endIdx = m_crtIdx;
				if (endIdx > startIdx)
				{
					word = this.m_text.Substring(tempidx, endIdx - tempidx);
					wordBuilder = new StringBuilder();
					wordBuilder.Append(crtStr);
					wordBuilder.Append(word);
					SizeF wordSize = LayoutInfo.MeasureText(word, _layoutFont, overridePolicy);
					float candidateWidth = newWidth + wordSize.Width;
					bool isLastInText = candidateWidth <= this.m_availableWidth;
					if (endIdx == length)
						isLastInText = candidateWidth + m_wordTailWidth <= this.m_availableWidth;
					if (isLastInText)
					{
						crtStr = wordBuilder.ToString();
						newWidth = candidateWidth;
						m_firstOnLine = false;
						continue;
					}
					else
					{
						// A word too wide on its own is cut when it opens the line or when a break
						// before it is prevented. If only m_preventBreakBefore holds, the limit is
						// startIdx, so the cut may leave nothing and the method then returns null.
						// The whitespace before the word is left out of the result.
						if (m_firstOnLine || this.m_preventBreakBefore)
						{
							if (newWidth == 0.0f)
							{
								int limit = m_firstOnLine ? startIdx + 1 : startIdx;
								while (candidateWidth > this.m_availableWidth && m_crtIdx != limit)
								{
									m_crtIdx--;
									SizeF sizeInLoop = LayoutInfo.MeasureText(this.m_text.Substring(startIdx, m_crtIdx - startIdx), _layoutFont, overridePolicy);
									candidateWidth = sizeInLoop.Width;
								}
								crtStr = m_text.Substring(startIdx, m_crtIdx - startIdx);
								newWidth = candidateWidth;
								m_firstOnLine = true;
								break;
							}
						}
						// Otherwise the whitespace before the rejected word stays at the end of
						// this part and the cursor moves to the word itself. In the example this
						// part is "ab  " and the next one is "cd".
						if (tempidx < startIdx)
						{
							word = this.m_text.Substring(tempidx, startIdx - tempidx);
							wordBuilder = new StringBuilder();
							wordBuilder.Append(crtStr);
							wordBuilder.Append(word);
							crtStr = wordBuilder.ToString();
							m_firstOnLine = false;
						}
						m_crtIdx = startIdx;
						m_firstOnLine = true;
						break;
					}
				}
				else
				{
					// Only whitespace remains up to the end; it is appended and measured whole,
					// without a width check.
					word = m_text.Substring(tempidx, endIdx - tempidx);
					wordBuilder = new StringBuilder();
					wordBuilder.Append(crtStr);
					wordBuilder.Append(word);
					SizeF lastSize = LayoutInfo.MeasureText(word, _layoutFont, overridePolicy);
					float candidateWidth = newWidth + lastSize.Width;
					crtStr = wordBuilder.ToString();
					newWidth = candidateWidth;
					m_firstOnLine = false;
				}
			}
			if (string.IsNullOrEmpty(crtStr))
				return null;

			return new TextLayoutPart(crtStr, new SizeF(newWidth, m_spaceSize.Height), m_metrics, false)
			{
				FontName = (m_fontModified ? _layoutFont.Font.FontFamily.Name : null)
			};
		}

		/// <summary>
		/// Stops at the first non-whitespace character or at the end of the text.
		/// </summary>
		private void SkipWhitespaces()
		{
			while (m_crtIdx < m_text.Length)
			{
				if (!IsWhiteSpace(m_text[m_crtIdx]))
					break;
				++m_crtIdx;
			}
		}

		private void SkipNotWhitespaces()
		{
			while (m_crtIdx < m_text.Length)
			{
				if (IsWhiteSpace(m_text[m_crtIdx]))
					break;
				++m_crtIdx;
			}
		}

		private static bool IsWhiteSpace(char ch)
		{
			// Treating nbsp as non-whitespace keeps it inside words and keeps NormalizeText from
			// turning it into a plain space.
			if (ch == 160) //nbsp - non-breaking space
				return false;

			return char.IsWhiteSpace(ch);
		}

		/// <summary>
		/// Builds a copy in which each whitespace character becomes one space, so indices match the
		/// input one for one. Text with characters from the listed script ranges switches to
		/// another font with the same size, style, scale and spacing. fontModified then makes each
		/// part carry the font name.
		/// </summary>
		private static string NormalizeText(string text, ref LayoutFont layoutFont, out bool fontModified)
		{
			fontModified = false;

			StringBuilder hopefullyNormalizedString = new StringBuilder();
			bool hasCharactersFromCJK = false;
			bool hasArabicOrHebrew = false;

			for (int i = 0; i != text.Length; ++i)
			{
				if (IsWhiteSpace(text[i]))
					hopefullyNormalizedString.Append(' ');
				else
					hopefullyNormalizedString.Append(text[i]);

				if (!hasCharactersFromCJK && (text[i] >= 0x2E80) && (text[i] <= 0xFAFF)) //CJK Radicals Suppl. -> CJK Compatibility Ideographs
					hasCharactersFromCJK = true;

				if (!hasCharactersFromCJK && (text[i] >= 0x0531) && (text[i] <= 0x058A)) //Armenian Capital Letter Ayb -> Armenian Small Ligature Men Now
					hasCharactersFromCJK = true; //begin hack

				if (IsArabicOrHebrew(text[i]))
					hasArabicOrHebrew = true;
			}
			
			// The second range sets the same flag, so its characters get the same substitution.
			if (hasCharactersFromCJK)
			{
				Font newFont = new Font("Arial Unicode MS", layoutFont.Font.Size, layoutFont.Font.Style);
				layoutFont = new LayoutFont(newFont, layoutFont.ScaleX, layoutFont.LetterSpacing);
				fontModified = true;
			}

			// This runs after the first substitution, so when both kinds of characters occur, the
			// default font wins.
			if (hasArabicOrHebrew)
			{
				Font newFont = new Font(LayoutInfo.DefaultFontName, layoutFont.Font.Size, layoutFont.Font.Style);
				layoutFont = new LayoutFont(newFont, layoutFont.ScaleX, layoutFont.LetterSpacing);
				fontModified = true;
			}

			return hopefullyNormalizedString.ToString();
		}

		public static bool IsArabic(char ch)
		{
			return ((ch >= 0x600) && (ch <= 0x6FF))     //Arabic 
				|| ((ch >= 0x750) && (ch <= 0x77F))     //Arabic Supplement
				|| ((ch >= 0xFB50) && (ch <= 0xFDFF))   //Arabic Presentation Forms-A
				|| ((ch >= 0xFE70) && (ch <= 0xFEFF));	//Arabic Presentation Forms-B
		}


		public static bool IsHebrew(char ch)
		{
			return ((ch >= 0x590) && (ch <= 0x5FF))   //Hebrew
				|| ((ch >= 0xFB1D) && (ch <= 0xFB40));	//Alphabetic Presentation Forms
		}

		public static bool IsArabicOrHebrew(char ch)
		{
			return IsHebrew(ch) || IsArabic(ch);
		}
	}
}
