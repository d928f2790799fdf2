/*
 * Reads the style sheet of a binary Word document from the table stream and turns it into a
 * wordprocessing Styles part. StyleSheet cuts the STSH into one byte array per style and has
 * StyleSheetDescription decode each, keeping null for every empty slot so that list indexes equal
 * istds. ParseStyles then walks that list, resolves base and next styles through GetStyleId, and
 * turns each style's PAPX and CHPX into style properties using the document kept from
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// An STD ([MS-DOC] 2.9.260): one style of the style sheet, with its name and its paragraph
    /// and character properties (UPXs).
    /// </summary>
    internal class StyleSheetDescription
    {
        public ushort sti;
        public byte stk;
        public ushort istdBase;
        public ushort istdNext;
        public string xstzName;
        public ushort istd;
        public ParagraphPropertyExceptions m_papx;
        public CharacterPropertyExceptions m_chpx;

        public StyleSheetDescription(byte[] std, int cbStdBase, ushort istd, InternalFileStream dataStream)
        {
            this.istd = istd;
            // Only the low 12 bits of the first word are the sti. The second word packs stk in its
            // low 4 bits and istdBase above them; the third packs cupx low and istdNext above.
            sti = (ushort)(BitConverter.ToUInt16(std, 0) & 0x0FFF);
            ushort word = BitConverter.ToUInt16(std, 2);
            stk = (byte)(word & 0x000F);
            istdBase = (ushort)(word >> 4);
            istdNext = (ushort)(BitConverter.ToUInt16(std, 4) >> 4);
            int cupx = BitConverter.ToUInt16(std, 4) & 0x000F;

            // The name starts at cbStdBase: with cbStdBase 10 and cch 6 it reads 12 bytes from
            // offset 12, then skips the 2-byte terminator, so pos = 10 + 2 + 12 + 2 = 26.
            int pos = cbStdBase;
            int cch = BitConverter.ToUInt16(std, pos);
            // The byte count is clamped to what the array holds, so a short STD gives a shorter
            // name instead of reading past its end.
            xstzName = Encoding.Unicode.GetString(std, pos + 2, Math.Min(cch * 2, std.Length - pos - 2));
            pos += 2 + cch * 2 + 2;

            // The UPXs by style type: table (TAPX, PAPX, CHPX), paragraph (PAPX, CHPX),
            // character (CHPX), numbering (PAPX); each is padded to an even length.
            for (int i = 0; i < cupx && pos + 2 <= std.Length; i++)
            {
                int cbUpx = BitConverter.ToUInt16(std, pos);
                pos += 2;
                byte[] upx = new byte[Math.Max(0, Math.Min(cbUpx, std.Length - pos))];
                Array.Copy(std, pos, upx, 0, upx.Length);
                // An odd length skips one pad byte: cbUpx 5 advances pos by 6.
                pos += cbUpx + (cbUpx & 1);

                // Maps the UPX index to its kind: a character style's only UPX is a CHPX, a table
                // style's first is a TAPX (kind -1, dropped), and other styles take a PAPX and
                // then a CHPX.
                int kind = stk == 2 ? 1 : stk == 3 ? i - 1 : i; // 0 PAPX, 1 CHPX
                // As with the PAPX pages, fewer than two bytes make no PAPX and m_papx stays null.
                if (kind == 0 && upx.Length >= 2)
                    m_papx = new ParagraphPropertyExceptions(upx, dataStream);
                else if (kind == 1)
                    m_chpx = new CharacterPropertyExceptions(upx);
            }
        }

        /// <summary>The style's id in the wordprocessing package: its name without spaces.</summary>
        public static string MakeStyleId(StyleSheetDescription style)
        {
            if (style == null)
                return string.Empty;
            StringBuilder id = new StringBuilder();
            // Only the part before the first comma is used, keeping letters and digits: "Heading
            // 1,h1" gives "Heading1".
            foreach (char c in style.xstzName.Split(',')[0])
            {
                if (char.IsLetterOrDigit(c))
                    id.Append(c);
            }
            // A name with no letters or digits falls back to the index: istd 12 gives "Style12".
            return id.Length > 0 ? id.ToString() : "Style" + style.istd;
        }
    }

    /// <summary>
    /// The STSH of the table stream ([MS-DOC] 2.9.271): the STSHI, then an STD per istd (empty
    /// slots stay null).
    /// </summary>
    internal class StyleSheet
    {
        public List<StyleSheetDescription> m_styles;
        private readonly WordDocument m_document;

        public StyleSheet(WordDocument document)
        {
            m_document = document;
            DocContext context = document.DocumentContext;
            FileInformationBlock fib = context.FIB;
            m_styles = new List<StyleSheetDescription>();
            // Without an STSH the list stays empty, and ParseStyles then returns an empty Styles.
            if (fib.lcbStshf == 0)
                return;

            byte[] stsh = new byte[fib.lcbStshf];
            context.TableStream.Read(stsh, 0, stsh.Length, (int)fib.fcStshf);
            // cstd and cbStdBase are the first fields of the STSHI, which follows the 2-byte
            // cbStshi; the first STD length comes right after the STSHI.
            int cbStshi = BitConverter.ToUInt16(stsh, 0);
            int cstd = BitConverter.ToUInt16(stsh, 2);
            int cbStdBase = BitConverter.ToUInt16(stsh, 4);
            int pos = 2 + cbStshi;
            for (int i = 0; i < cstd && pos + 2 <= stsh.Length; i++)
            {
                int cbStd = BitConverter.ToUInt16(stsh, pos);
                pos += 2;
                StyleSheetDescription style = null;
                // An empty or truncated STD leaves null in its slot, so that later indexes still
                // equal their istd.
                if (cbStd > 0 && pos + cbStd <= stsh.Length)
                {
                    byte[] std = new byte[cbStd];
                    Array.Copy(stsh, pos, std, 0, cbStd);
                    style = new StyleSheetDescription(std, cbStdBase, (ushort)i, context.DataStream);
                }
                m_styles.Add(style);
                pos += cbStd;
            }
        }

        public string GetStyleId(int istd)
        {
            // An istd outside the list throws; an empty slot gives string.Empty.
            return StyleSheetDescription.MakeStyleId(m_styles[istd]);
        }

        /// <summary>The styles part of the package: each style with its base, next style and properties.</summary>
        public Styles ParseStyles()
        {
            Styles styles = new Styles();
            foreach (StyleSheetDescription std in m_styles)
            {
                if (std == null)
                    continue;
                Style style = new Style();
                style.StyleId = StyleSheetDescription.MakeStyleId(std);
                switch (std.stk)
                {
                    case 2: style.Type = StyleValues.Character; break;
                    case 3: style.Type = StyleValues.Table; break;
                    case 4: style.Type = StyleValues.Numbering; break;
                    default: style.Type = StyleValues.Paragraph; break;
                }
                // The style at istd 0 is marked as the default.
                if (std.istd == 0)
                    style.Default = true;
                style.StyleName = new StyleName() { Val = std.xstzName };
                // Base and next links are written only when they point at an existing style; any
                // other value is left out.
                if (std.istdBase < m_styles.Count && m_styles[std.istdBase] != null)
                    style.BasedOn = new BasedOn() { Val = GetStyleId(std.istdBase) };
                if (std.istdNext < m_styles.Count && m_styles[std.istdNext] != null)
                    style.NextParagraphStyle = new NextParagraphStyle() { Val = GetStyleId(std.istdNext) };
                if (std.m_papx != null)
                {
                    ParagraphProperties pPr = std.m_papx.ParseParagraphProperties(this, null, m_document);
                    // Cleared so the style's own properties name no paragraph style, then rebuilt
                    // from its XML because the style part uses its own element type.
                    pPr.ParagraphStyleId = null;
                    style.StyleParagraphProperties = new StyleParagraphProperties(pPr.OuterXml);
                }
                if (std.m_chpx != null)
                {
                    RunProperties rPr = std.m_chpx.ParseRunProperties(this, m_document);
                    // The run style is cleared the same way before the run properties are rebuilt
                    // as style run properties.
                    rPr.RunStyle = null;
                    style.StyleRunProperties = new StyleRunProperties(rPr.OuterXml);
                }
                styles.Append(style);
            }
            return styles;
        }
    }
}
