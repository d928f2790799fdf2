/*
 * Holds shared layout constants and the static helpers that measure fonts and text. Font defaults
 * are read from settings once, when the type is initialized. Ascent and descent come from a
 * TextMetrics override keyed by font family name when one exists, and from the family's own cell
 * metrics otherwise. Text width is measured at a fixed large size on a per-thread cached Graphics
 * and scaled back, then horizontal scale and letter spacing are applied.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Text;

using RallaRen.DocumentConversion;
using Font = System.Drawing.Font;

namespace RallaRen.LayoutEngine
{
	public class LayoutInfo
	{		
        /// <summary>
        /// Static initializers run in textual order, so these three fields must stay above
        /// DEFAULT_FONT and DEFAULT_LAYOUT_FONT, which read them. A missing font mapping, or a zero
        /// adjust or scale, falls back to 1.
        /// </summary>
        private static string defaultFontName = Settings.Default.FontMapping?.DefaultFontReplacement ?? "Arial";
        private static float defaultSizeAdjust = ((Settings.Default.FontMapping != null) && Settings.Default.FontMapping.DefaultSizeAdjust != 0) ? Settings.Default.FontMapping.DefaultSizeAdjust : 1;
        private static float defaultScale = ((Settings.Default.FontMapping != null) && Settings.Default.FontMapping.DefaultScale != 0) ? Settings.Default.FontMapping.DefaultScale : 1;
        private static Font DEFAULT_FONT = new Font(defaultFontName, 10);
        private static LayoutFont DEFAULT_LAYOUT_FONT = new LayoutFont(DEFAULT_FONT, defaultScale, 0);

		/// <summary>
		/// Each thread gets its own Graphics over a 1x1 bitmap, created on first use and reused for
		/// every later measurement on that thread.
		/// </summary>
		private static readonly ThreadLocal<Graphics> _graphicsCache =
				new ThreadLocal<Graphics>(() => Graphics.FromImage(new Bitmap(1, 1)));

		public static readonly float POINTS_TO_PX = 1.33F;
		public static float CellBorderExtraHeight { get { return 7.0f / 3.0f; } }
		public static readonly PageDefinition PageDefinition = new PageDefinition(816F, 1056F, 96F, 48F);
		public static readonly PageDefinition SnippetPageDefinition = new PageDefinition(816F, 1056F, 10F, 48F);
		public static readonly TabStopType DefaultTabStopType = TabStopType.Left;
		public static readonly TabPattern DefaultTabPattern = TabPattern.None;
		public static float LineHeightFactor { get { return 1.2F; } }
		public static readonly int DefaultSizeToMeasure = 192;
		
		public static Font DefaultFont { get { return DEFAULT_FONT; } }
		public static LayoutFont DefaultLayoutFont { get { return DEFAULT_LAYOUT_FONT; } }
		public static string DefaultFontName { get { return DEFAULT_FONT.Name; } }
		/// <summary>
		/// Example: the 10 point default gives 10 * 1.33 = 13.3.
		/// </summary>
		public static float DefaultFontSize { get { return DEFAULT_FONT.Size * POINTS_TO_PX; } }
		public static float DefaultFontSizeAdjust { get { return defaultSizeAdjust; } }
		public static float DefaultFontScale { get { return defaultScale; } }

		/// <summary>
		/// Size in points times POINTS_TO_PX, times an ascent ratio. With an override for the
		/// family the ratio is Ascent / EmSquare, otherwise cell ascent over em height for the
		/// font's style. Example: 12 points with ratio 0.75 gives 12 * 1.33 * 0.75 = 11.97.
		/// </summary>
		public static float GetFontAscent(Font font, TextMetrics policy)
		{
			FontFamily fontFamily = font.FontFamily;

			if (policy != null)
			{
				Metrics metrics = new Metrics(-1, -1);

				if (policy.Overrides.TryGetValue(fontFamily.Name, out metrics))
				{
					return font.Size * POINTS_TO_PX * metrics.Ascent / metrics.EmSquare;
				}
			}

			return font.Size * POINTS_TO_PX *
							fontFamily.GetCellAscent(font.Style) / fontFamily.GetEmHeight(font.Style);
		}

		/// <summary>
		/// The override path adds ExternalLeading to Descent, while the fallback uses the cell
		/// descent alone.
		/// </summary>
		public static float GetFontDescent(Font font, TextMetrics policy)
		{
			FontFamily fontFamily = font.FontFamily;

			if (policy != null)
			{
				Metrics metrics = new Metrics(-1, -1);

				if (policy.Overrides.TryGetValue(fontFamily.Name, out metrics))
				{
					return font.Size * POINTS_TO_PX * (metrics.Descent + metrics.ExternalLeading) / metrics.EmSquare;
				}
			}

			return font.Size * POINTS_TO_PX *
							fontFamily.GetCellDescent(font.Style) / fontFamily.GetEmHeight(font.Style);
		}

		/// <summary>
		/// Example: ascent 11.97 and descent 3.99 give (11.97 + 3.99) * 1.2 = 19.152.
		/// </summary>
		public static float GetLineHeight(Font font, TextMetrics policy)
		{
			return (GetFontAscent(font, policy) + GetFontDescent(font, policy)) * LineHeightFactor;
		}

		[Obsolete("Don't use, but don't delete either. We sometimes need it to compare with the new method.")]
		private static SizeF MeasureText_old(string text, Font font)
		{		
			TextFormatFlags flags = TextFormatFlags.Default;
			flags |= TextFormatFlags.NoPadding;

			float factor = DefaultSizeToMeasure / font.Size;

			Font scaledFont = new Font(font.FontFamily, font.Size * factor, font.Style);

			SizeF size = new SizeF();
			using (Bitmap bitmap = new Bitmap(10, 10))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				size = TextRenderer.MeasureText(g, text, scaledFont, new Size(Int32.MaxValue, Int32.MaxValue), flags);
			}

			size.Width /= factor;
			size.Height /= factor;
			return size;
		}
		
		public static SizeF MeasureText(string text, Font font)
		{
			return MeasureTextImpl(text, font, 1f, 0f, null);
		}
		public static SizeF MeasureText(string text, LayoutFont font, TextMetrics policy)
		{
			return MeasureTextImpl(text, font.Font, font.ScaleX, font.LetterSpacing, policy);
		}

		/// <summary>
		/// Text is measured at DefaultSizeToMeasure, or at the override's SizeToMeasure, and
		/// divided back by that size over font.Size. Example: a 12 point font at 192 gives factor
		/// 16, so a measured width of 320 becomes 20. A scaleX of 0.9 then gives 18, and five
		/// characters with letterSpacing 1 add 4 * 1 * 1.33 = 5.32.
		/// </summary>
		private static SizeF MeasureTextImpl(string text, Font font, float scaleX, float letterSpacing, TextMetrics policy)
		{
			float size = DefaultSizeToMeasure;

			if (policy != null)
			{
				Metrics metrics = new Metrics(-1, -1);
				if (policy.Overrides.TryGetValue(font.FontFamily.Name, out metrics))
					size = metrics.SizeToMeasure;
			}

			float factor = size / font.Size;
			Font scaledFont = new Font(font.FontFamily, size, font.Style);

			SizeF result = Size.Empty;

			if (!string.IsNullOrEmpty(text)) //MeasureCharacterRanges fails with an App-domain specific exception when text is null or empty
			{
				Graphics g = _graphicsCache.Value;
				g.TextRenderingHint = TextRenderingHint.AntiAlias;

				StringFormat stringFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
				stringFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
				stringFormat.FormatFlags |= StringFormatFlags.NoWrap;
				stringFormat.Trimming = StringTrimming.None;

				// One range spans the whole text, so the first and last regions are the same
				// region, and the width is its right edge minus its left edge.
				CharacterRange[] ranges = { new CharacterRange(0, text.Length) };
				stringFormat.SetMeasurableCharacterRanges(ranges);

				Region[] regions = g.MeasureCharacterRanges(text, scaledFont, new RectangleF(0, 0, float.MaxValue, float.MaxValue), stringFormat);

				RectangleF firstCharacterRect = regions[0].GetBounds(g);
				RectangleF lastCharacterRect = regions[regions.Length - 1].GetBounds(g);

				result.Width = lastCharacterRect.X + lastCharacterRect.Width - firstCharacterRect.X;
			}
			
			// Height comes from font metrics rather than from the text, so empty text still gets a
			// line's height.
			result.Height = GetFontAscent(scaledFont, policy) + GetFontDescent(scaledFont, policy);

			result.Width /= factor;
			result.Height /= factor;

			result.Width *= scaleX;
			if (!string.IsNullOrEmpty(text))
				result.Width += (text.Length - 1) * letterSpacing * POINTS_TO_PX;
			return result;			
		}

		/// <summary>
		/// Returns the snippet definition when MinimizeBoundingBox is set; the two definitions
		/// differ only in their third argument.
		/// </summary>
		public static PageDefinition GetPageDefinition(FlowDocumentProcessingOptions processingOptions)
		{
			if (!processingOptions.MinimizeBoundingBox)
				return LayoutInfo.PageDefinition;
			else
				return LayoutInfo.SnippetPageDefinition;
		}
	}
}
