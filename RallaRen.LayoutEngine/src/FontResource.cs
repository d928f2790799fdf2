/*
 * Resolves a requested font family and style to a font that can be used for output, and records
 * the result as a '%'-separated key that the second constructor parses back. A missing family
 * falls back to the default font in LayoutInfo. A family that is not installed is first looked up
 * in the configured font mapping, and falls back to the default only when the mapping has no
 * match. The key holds the resolved family, horizontal scale, size adjust, bold and italic flags,
 * and the name originally asked for.
 */
using System;
using System.Text;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGeneration.Common;

namespace RallaRen.LayoutEngine
{
	//represents a font-family name in an html surrogate,
	//or a font file name in an xcel blueprint
	//(it represents the name of the font, except for scale or size adjust
	internal class FontResource : XmlObject
	{
		private string m_originalFontName;
		private string m_fontFamily;
		private string m_key;
		private bool m_isBold;
		private bool m_isItalic;

		private float m_scaleX = 1.0f;
		private float m_sizeAdjust = 1.0f;

		public FontResource(string fontFamily, bool isBold, bool isItalic, IFontResolver fontResolver)
		{
			m_originalFontName = fontFamily;
			m_fontFamily = fontFamily;
			m_isBold = isBold;
			m_isItalic = isItalic;

			// A null or empty family goes straight to the default, so the installed check is only
			// made with a real name.
			if (string.IsNullOrEmpty(m_fontFamily))
				SetDefaultFont();
			else if (!string.IsNullOrEmpty(m_fontFamily) && !fontResolver.IsFontInstalled (m_fontFamily))
			{
				Settings settings = Settings.Default;

				// When FontMapping is null, replacement is null and the default font is used.
				Font replacement = settings.FontMapping?.Find(m_fontFamily, m_isBold, m_isItalic);

				if (replacement != null)
				{
					m_fontFamily = replacement.Replacement;
					m_scaleX = replacement.ScaleX;
					m_sizeAdjust = replacement.SizeAdjust;
					// A mapping can add bold or italic but never removes a style the caller asked
					// for.
					m_isBold = m_isBold || replacement.Weight == FontWeight.bold;
					m_isItalic = m_isItalic || replacement.Style == FontStyle.italic;
				}
				else
					SetDefaultFont();

			}
			
			// The key is built after resolution and includes the original name. Two requests that
			// resolve to the same font under different requested names therefore get different
			// keys.
			m_key = MakeKey(m_fontFamily, m_isBold, m_isItalic, m_scaleX, m_sizeAdjust, m_originalFontName);
		}

		public void SetDefaultFont()
		{
			// A requested name is kept as the original name, and only an empty request records the
			// default name.
			if (string.IsNullOrEmpty(m_originalFontName))
				m_originalFontName = LayoutInfo.DefaultFontName;

			m_fontFamily = LayoutInfo.DefaultFontName;
			m_sizeAdjust = LayoutInfo.DefaultFontSizeAdjust;
			m_scaleX = LayoutInfo.DefaultFontScale;
		}

		//call back construtior
		public FontResource(string key)
		{
			// Field order is: 0 family, 1 scaleX, 2 size adjust, 3 "B" when bold, 4 "I" when
			// italic, and 5 the original name when present. Any other marker, such as "A", means
			// the style is off. A key with fewer than five fields throws IndexOutOfRangeException.
			// The numbers are written by MakeKey and read here in the current culture, so a key
			// round-trips only under the same culture.
			string[] parts = key.Split('%');

			m_key = key;
			m_fontFamily = parts[0];
			m_scaleX = (float)Convert.ToDouble(parts[1]);
			m_sizeAdjust = (float)Convert.ToDouble(parts[2]);
			if (parts[3] == "B")
				m_isBold = true;
			else
				m_isBold = false;
			if (parts[4] == "I")
				m_isItalic = true;
			else
				m_isItalic = false;
			if (parts.Length > 5)
				m_originalFontName = parts[5];
		}

		/// <summary>
		/// Family X, scale 1, adjust 1, bold, not italic and original name Y give "X%1%1%B%A%Y".
		/// </summary>
		private static string MakeKey(string fontFamily, bool isBold, bool isItalic, float scaleX, float m_sizeAdjust, string originalFontName)
		{
			StringBuilder sb = new StringBuilder(fontFamily);
			sb.Append('%');
			sb.Append(scaleX.ToString());
			sb.Append('%');
			sb.Append(m_sizeAdjust);
			if (isBold)
				sb.Append("%B");
			else
				sb.Append("%A");
			if (isItalic)
				sb.Append("%I");
			else
				sb.Append("%A");

			sb.Append("%" + originalFontName);

			return sb.ToString();
		}

		public string FontFamily
		{
			get { return m_fontFamily; }
		}

		public string Key
		{
			get { return m_key; }
		}

		public bool IsBold
		{
			get { return m_isBold; }
		}

		public bool IsItalic
		{
			get { return m_isItalic; }
		}

		public float SizeAdjust
		{
			get { return m_sizeAdjust; }
		}

		public string OriginalFontName
		{
			get { return m_originalFontName; }
		}

		public float ScaleX
		{
			get { return m_scaleX; }
		}
	}
}
