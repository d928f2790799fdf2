/*
 * Decodes one font's character codes into Unicode text and glyph widths. The constructor does all
 * the lookups once. It sets the code length from the Type0 subtype, gets the ToUnicode CMap from a
 * cache held on the document, reads the encoding's Differences into a code-to-glyph-name table,
 * and finds the font dictionary so ReadWidths can fill the width table. ToUnicode then tries three
 * sources in turn: the CMap, then the Differences glyph name, then the raw code. GetWidth returns
 * the stored width, or the default width when the code has none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// Turns the character codes of a shown string into Unicode text and glyph widths for one
    /// font (ISO 32000-1, 9.6-9.10): by its ToUnicode CMap when there is one, otherwise by the
    /// font's encoding and Differences. Composite (Type0) fonts use two-byte codes.
    /// </summary>
    internal class FontDecoder
    {
        /// <summary>
        /// Null when the font has no ToUnicodeRef; otherwise the same instance is shared by every
        /// decoder whose font points at the same CMap object.
        /// </summary>
        private readonly ToUnicodeMap m_toUnicode;
        /// <summary>
        /// Maps a code to its glyph name, taken from the encoding's Differences array.
        /// </summary>
        private readonly Dictionary<int, string> m_differences = new Dictionary<int, string>();
        /// <summary>
        /// Maps a code to its width; any code without an entry falls back to m_defaultWidth.
        /// </summary>
        private readonly Dictionary<int, double> m_widths = new Dictionary<int, double>();
        /// <summary>
        /// Starts at 1000 for Type0 and 500 for simple fonts; ReadWidths replaces it only for fonts
        /// with DescendantFonts, using DW or 1000.
        /// </summary>
        private double m_defaultWidth;

        public FontDecoder(PDFDocument doc, PDFResources resources, FontInfo font)
        {
            CodeLength = font.FontType != null && font.FontType.Val == "Type0" ? 2 : 1;
            m_defaultWidth = CodeLength == 2 ? 1000 : 500;

            if (font.ToUnicodeRef != null)
            {
                IndirectRef r = font.ToUnicodeRef;
                // The map is parsed once per object and generation pair, so later fonts that use
                // the same ToUnicode stream reuse the cached map.
                if (!doc.ToUnicodeMaps.ContainsMap(r.ObjNo, r.GenerationNo))
                {
                    doc.ToUnicodeMaps.AddMap(r.ObjNo, r.GenerationNo, new ToUnicodeMap(r, doc));
                }
                m_toUnicode = doc.ToUnicodeMaps.GetMap(r.ObjNo, r.GenerationNo);
            }

            // When the encoding does not resolve to a dictionary, no Differences are read, and
            // codes without a CMap entry use the fallbacks in ToUnicode.
            DictionaryObject encoding = doc.ResolvePdfObject<DictionaryObject>(font.FontEncoding);
            ArrayObject differences = encoding == null ? null : doc.ResolvePdfObject<ArrayObject>(encoding.GetValue("Differences"));
            if (differences != null)
            {
                // A number sets the next code, and each following name takes that code and then
                // increments it. For example, [32 /space /exclam 65 /A] gives 32=space, 33=exclam
                // and 65=A; names before any number start at 0.
                int code = 0;
                foreach (PDFObject item in differences)
                {
                    if (item is NumericObject)
                    {
                        code = (int)((NumericObject)item).Val;
                    }
                    else if (item is NameObject)
                    {
                        m_differences[code++] = ((NameObject)item).Val;
                    }
                }
            }

            // The width entries live in the font dictionary rather than in FontInfo. The
            // document's font map is tried first, and the page resources' Font dictionary is tried
            // second.
            DictionaryObject fontDict = doc.ResolvePdfObject<DictionaryObject>(doc.FontMap.Get(font.FontId));
            if (fontDict == null && resources != null && resources.GetResource("Font") != null && font.FontId != null)
            {
                fontDict = doc.ResolvePdfObject<DictionaryObject>(resources.GetResource("Font").GetValue(font.FontId));
            }
            if (fontDict != null)
            {
                ReadWidths(doc, fontDict);
            }
        }

        /// <summary>
        /// Bytes per character code: 1 for simple fonts, 2 for Type0 fonts.
        /// </summary>
        public int CodeLength { get; private set; }

        /// <summary>
        /// Glyph width in thousandths of text space units.
        /// </summary>
        public double GetWidth(int code)
        {
            double width;
            return m_widths.TryGetValue(code, out width) ? width : m_defaultWidth;
        }

        public string ToUnicode(int code)
        {
            // Any entry that is missing, not a string, or empty falls through to the Differences
            // and code fallbacks.
            string hex = m_toUnicode == null ? null : m_toUnicode.ParsedTable[code] as string;
            if (!string.IsNullOrEmpty(hex))
            {
                // The CMap gives the text as UTF-16BE hex digits, leading zeros possibly dropped.
                hex = hex.PadLeft((hex.Length + 3) / 4 * 4, '0');
                // Padding rounds the length up to a multiple of four. For example, "41" becomes
                // "0041" and gives "A", while "00410042" gives "AB".
                char[] text = new char[hex.Length / 4];
                for (int i = 0; i < text.Length; i++)
                {
                    // Each four-digit group becomes one UTF-16 unit, so a surrogate pair in the
                    // CMap comes out as two chars.
                    text[i] = (char)Convert.ToInt32(hex.Substring(i * 4, 4), 16);
                }
                return new string(text);
            }
            string glyph;
            if (m_differences.TryGetValue(code, out glyph))
            {
                // A one-character glyph name, such as "A", is taken as the text itself.
                if (glyph.Length == 1)
                {
                    return glyph;
                }
                int value;
                // Only "uni" followed by exactly four hex digits is accepted; "uni00E9" gives
                // U+00E9. Other glyph names, apart from "space", drop to the code-based fallback.
                if (glyph.StartsWith("uni") && glyph.Length == 7 && int.TryParse(glyph.Substring(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                {
                    return ((char)value).ToString();
                }
                if (glyph == "space")
                {
                    return " ";
                }
            }
            // With no CMap or usable glyph name, a two-byte code is taken directly as a UTF-16
            // code unit.
            if (CodeLength == 2)
            {
                return ((char)code).ToString();
            }
            // A one-byte code is decoded as a single byte through GlobalConstants.DefaultEncoding.
            return GlobalConstants.DefaultEncoding.GetString(new[] { (byte)code });
        }

        /// <summary>
        /// Simple fonts list widths from FirstChar in Widths; a Type0 font's descendant gives DW
        /// and a W array of "c [w1 w2 ...]" and "cFirst cLast w" entries (9.7.4.3).
        /// </summary>
        private void ReadWidths(PDFDocument doc, DictionaryObject fontDict)
        {
            // The presence of DescendantFonts selects the CID-style W parsing. Only the first
            // descendant is read.
            ArrayObject descendants = doc.ResolvePdfObject<ArrayObject>(fontDict.GetValue("DescendantFonts"));
            if (descendants != null)
            {
                DictionaryObject cidFont = doc.ResolvePdfObject<DictionaryObject>(descendants[0]);
                if (cidFont == null)
                {
                    return;
                }
                NumericObject dw = doc.ResolvePdfObject<NumericObject>(cidFont.GetValue("DW"));
                m_defaultWidth = dw == null ? 1000 : dw.Val;
                ArrayObject w = doc.ResolvePdfObject<ArrayObject>(cidFont.GetValue("W"));
                // Each step needs at least two entries left. The array form consumes two entries
                // and the range form consumes three. For example, [1 [500 600] 10 20 250] gives
                // 1=500, 2=600, and every code from 10 to 20 = 250.
                for (int i = 0; w != null && i + 1 < w.Count; )
                {
                    int first = (int)doc.ResolvePdfObject<NumericObject>(w[i]).Val;
                    ArrayObject list = doc.ResolvePdfObject<ArrayObject>(w[i + 1]);
                    if (list != null)
                    {
                        for (int k = 0; k < list.Count; k++)
                        {
                            m_widths[first + k] = doc.ResolvePdfObject<NumericObject>(list[k]).Val;
                        }
                        i += 2;
                    }
                    else
                    {
                        // This is the range form "cFirst cLast w": every code from first to last,
                        // inclusive, gets the same width.
                        int last = (int)doc.ResolvePdfObject<NumericObject>(w[i + 1]).Val;
                        double width = doc.ResolvePdfObject<NumericObject>(w[i + 2]).Val;
                        for (int c = first; c <= last; c++)
                        {
                            m_widths[c] = width;
                        }
                        i += 3;
                    }
                }
                return;
            }

            NumericObject firstChar = doc.ResolvePdfObject<NumericObject>(fontDict.GetValue("FirstChar"));
            ArrayObject widths = doc.ResolvePdfObject<ArrayObject>(fontDict.GetValue("Widths"));
            if (firstChar != null && widths != null)
            {
                // Widths[k] belongs to code FirstChar+k. For example, FirstChar 32 with [250 333]
                // gives 32=250 and 33=333. Entries that are not numbers are skipped, so their
                // codes keep the default width.
                for (int k = 0; k < widths.Count; k++)
                {
                    NumericObject width = doc.ResolvePdfObject<NumericObject>(widths[k]);
                    if (width != null)
                    {
                        m_widths[(int)firstChar.Val + k] = width.Val;
                    }
                }
            }
        }
    }
}
