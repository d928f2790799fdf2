/*
 * Interprets the operators of a text object straight from content-stream text. Process tokenises
 * operands (numbers, names, literal and hex strings, TJ arrays) and hands each operator to
 * RunOperator. RunOperator updates the text state, the text and line matrices and the graphics
 * state, or calls Show. Show decodes character codes through a FontDecoder cached per font,
 * collects the Unicode text and advances the text matrix by the glyph widths. WriteText then emits
 * one text element whose transform combines the text matrix, the current transformation, a page
 * flip and DPI scaling. SetResources replaces the resource dictionary and rebuilds the
 * ColorProcessor used by colour operators.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using RallaRen.Converters.PDF.Objects;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Runs the operators of one BT ... ET text object (ISO 32000-1, 9.4) and writes each shown
    /// string as a "text" element placed by the text rendering matrix. The text state parameters
    /// (Tc, Tw, TL, Ts) live here and so last from one text object to the next on the page.
    /// </summary>
    internal class TextProcessor
    {
        private readonly PDFDocument m_doc;
        private readonly float m_pageWidth;
        private readonly float m_pageHeight;
        private PDFResources m_resources;
        private readonly Dictionary<string, List<string>> m_fontInfo;
        private readonly Document m_document;
        private readonly ResourcesHandler m_resourceHandler;
        private ColorProcessor m_colorProcessor;

        private double m_charSpacing;
        private double m_wordSpacing;
        private double m_leading;
        private double m_rise;
        private Matrix m_textMatrix;
        private Matrix m_lineMatrix;
        private readonly Dictionary<string, FontDecoder> m_decoders = new Dictionary<string, FontDecoder>();

        public TextProcessor(PDFDocument doc, float pageWidth, float pageHeight, PDFResources resources, Dictionary<string, List<string>> fontInfo, Document document, ResourcesHandler resourceHandler, ColorProcessor colorProcessor)
        {
            m_doc = doc;
            m_pageWidth = pageWidth;
            m_pageHeight = pageHeight;
            m_fontInfo = fontInfo;
            m_document = document;
            m_resourceHandler = resourceHandler;
            SetResources(resources);
            // SetResources has already built a ColorProcessor; a non-null argument replaces it,
            // and a null one keeps it.
            m_colorProcessor = colorProcessor ?? m_colorProcessor;
        }

        /// <summary>
        /// True once text is shown with a visible rendering mode.
        /// </summary>
        public bool FoundNonTransparent { get; private set; }

        /// <summary>
        /// True once text is shown with rendering mode 3 (neither filled nor stroked).
        /// </summary>
        public bool FoundTransparent { get; private set; }

        public PDFResources GetResources()
        {
            return m_resources;
        }

        public void SetResources(PDFResources resources)
        {
            m_resources = resources;
            m_colorProcessor = new ColorProcessor(m_doc, resources);
        }

        /// <summary>
        /// Processes the text object that starts at crtPos (just after BT) and leaves crtPos on the
        /// last character of its ET. Returns true when the object showed any text.
        /// </summary>
        public bool Process(XmlWriter pen, string content, ref int crtPos, Stack<GraphicState> states, int pageIndex, MarkedContent markedContent)
        {
            // Both matrices start from the identity at every BT.
            m_textMatrix = new Matrix();
            m_lineMatrix = new Matrix();
            bool shown = false;
            List<object> operands = new List<object>();
            // array collects the items between [ and ]. Arrays do not nest: a second [ starts the
            // collection over.
            List<object> array = null;

            while (crtPos < content.Length)
            {
                char ch = content[crtPos];
                if (char.IsWhiteSpace(ch))
                {
                    crtPos++;
                    continue;
                }
                object operand = null;
                switch (ch)
                {
                    // A comment runs to the end of its line.
                    case '%':
                        while (crtPos < content.Length && content[crtPos] != '\n' && content[crtPos] != '\r') crtPos++;
                        continue;
                    case '(':
                        operand = new ShownString(ReadLiteral(content, ref crtPos));
                        break;
                    case '<':
                        if (crtPos + 1 < content.Length && content[crtPos + 1] == '<')
                        {
                            // An inline dictionary is skipped whole, so its keys and values do not
                            // become operands.
                            SkipDictionary(content, ref crtPos);
                            continue;
                        }
                        operand = new ShownString(ReadHex(content, ref crtPos));
                        break;
                    case '[':
                        array = new List<object>();
                        crtPos++;
                        continue;
                    case ']':
                        // A ] without a matching [ still yields an empty list.
                        operand = array ?? new List<object>();
                        array = null;
                        crtPos++;
                        break;
                    case '/':
                        operand = "/" + ReadToken(content, ref crtPos, 1);
                        break;
                    default:
                        // Only characters that can start a number are parsed, and an unparsable
                        // token becomes 0. Anything else, including letters, falls through and is
                        // read as an operator.
                        if (char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.')
                        {
                            double number;
                            double.TryParse(ReadToken(content, ref crtPos, 0), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                            operand = number;
                        }
                        break;
                }

                // Inside brackets, operands go into the array, which then becomes a single operand
                // of TJ.
                if (operand != null)
                {
                    if (array != null)
                    {
                        array.Add(operand);
                    }
                    else
                    {
                        operands.Add(operand);
                    }
                    continue;
                }

                int opStart = crtPos;
                // ' and " are taken as one-character operators, so a token glued to them is not
                // swallowed.
                string op = (ch == '\'' || ch == '"') ? ch.ToString() : ReadToken(content, ref crtPos, 0);
                // An empty token means crtPos sits on a character no case handled, such as a stray
                // delimiter, so that character is stepped over.
                if (op.Length == 0)
                {
                    crtPos++;
                    continue;
                }
                if (op == "ET")
                {
                    crtPos = opStart + 1;
                    return shown;
                }
                if (ch == '\'' || ch == '"')
                {
                    // ReadToken did not move past the quote, so the position is advanced here.
                    crtPos++;
                }
                // Operands are cleared after every operator, whether or not it used them.
                shown |= RunOperator(op, operands, pen, states, pageIndex, markedContent);
                operands.Clear();
            }
            // Without an ET, all the remaining content is consumed.
            crtPos = content.Length - 1;
            return shown;
        }

        private bool RunOperator(string op, List<object> operands, XmlWriter pen, Stack<GraphicState> states, int pageIndex, MarkedContent markedContent)
        {
            // Tf, Tz and Tr write to the top graphics state; Tc, Tw, TL and Ts stay in this
            // object's fields.
            GraphicState state = states.Peek();
            switch (op)
            {
                case "Tf":
                    if (operands.Count >= 2)
                    {
                        // The operands are rebuilt as the text "/Name size" for FontProcessor,
                        // which is given the Font resources of the current resource dictionary.
                        state.FontInfo = new FontProcessor(m_doc, m_resources == null ? null : m_resources.GetResource("Font"))
                            .Process(string.Format(CultureInfo.InvariantCulture, "{0} {1}", operands[0], operands[1]), m_fontInfo);
                    }
                    break;
                case "Tc": m_charSpacing = Number(operands, 0); break;
                case "Tw": m_wordSpacing = Number(operands, 0); break;
                case "TL": m_leading = Number(operands, 0); break;
                case "Ts": m_rise = Number(operands, 0); break;
                // Tz is a percentage, so 100 gives a scaling of 1.
                case "Tz": state.Scaling = (float)(Number(operands, 0) / 100.0); break;
                case "Tr": state.TextRenderingMode = (int)Number(operands, 0); break;
                case "Td":
                    MoveLine(Number(operands, 0), Number(operands, 1));
                    break;
                case "TD":
                    // TD also sets the leading to -ty. Example: 0 -14 TD gives a leading of 14, so
                    // the next T* moves down 14.
                    m_leading = -Number(operands, 1);
                    MoveLine(Number(operands, 0), Number(operands, 1));
                    break;
                case "Tm":
                    // Tm replaces both matrices instead of multiplying them.
                    m_lineMatrix = new Matrix((float)Number(operands, 0), (float)Number(operands, 1), (float)Number(operands, 2),
                                              (float)Number(operands, 3), (float)Number(operands, 4), (float)Number(operands, 5));
                    m_textMatrix = m_lineMatrix.Clone();
                    break;
                case "T*":
                    MoveLine(0, -m_leading);
                    break;
                case "Tj":
                case "'":
                case "\"":
                    // The operator " takes word spacing, then character spacing, then the string.
                    if (op == "\"" && operands.Count == 3)
                    {
                        m_wordSpacing = Number(operands, 0);
                        m_charSpacing = Number(operands, 1);
                    }
                    // ' and " move to the next line before showing, as T* does.
                    if (op != "Tj")
                    {
                        MoveLine(0, -m_leading);
                    }
                    // The string is the last operand, so any extra operands before it are ignored.
                    ShownString str = operands.Count > 0 ? operands[operands.Count - 1] as ShownString : null;
                    return str != null && Show(new List<object> { str }, pen, state, pageIndex, markedContent);
                case "TJ":
                    List<object> items = operands.Count > 0 ? operands[operands.Count - 1] as List<object> : null;
                    return items != null && Show(items, pen, state, pageIndex, markedContent);
                case "gs":
                    state.ProcessGsOperator(Operands(operands), m_resources);
                    break;
                case "CS": case "cs": case "SC": case "SCN": case "sc": case "scn":
                case "G": case "g": case "RG": case "rg": case "K": case "k":
                    m_colorProcessor.Process(states, Operands(operands), op);
                    break;
            }
            // Only the showing operators can report text; all the others return false.
            return false;
        }

        private void MoveLine(double tx, double ty)
        {
            // Prepending the translation moves in the line matrix's own units. Example: Tm 2 0 0 2
            // 100 700 followed by 0 -10 Td moves the line origin to (100, 680).
            m_lineMatrix.Multiply(new Matrix(1, 0, 0, 1, (float)tx, (float)ty), MatrixOrder.Prepend);
            m_textMatrix = m_lineMatrix.Clone();
        }

        /// <summary>
        /// Shows the strings of a Tj or TJ as one "text" element at the position of its first
        /// glyph, and advances the text matrix by the glyph widths (9.4.4). In a TJ array a number
        /// moves the next glyph back by thousandths of the font size; a move wider than the font's
        /// smallest space becomes a space in the text.
        /// </summary>
        private bool Show(List<object> items, XmlWriter pen, GraphicState state, int pageIndex, MarkedContent markedContent)
        {
            FontInfo font = state.FontInfo;
            double size = font.FontSize;
            double scaling = state.Scaling;
            FontDecoder decoder;
            // Decoders are cached by font id for the life of this processor. A font without an id
            // gets a fresh decoder on every call.
            if (font.FontId == null || !m_decoders.TryGetValue(font.FontId, out decoder))
            {
                decoder = new FontDecoder(m_doc, m_resources, font);
                if (font.FontId != null) m_decoders[font.FontId] = decoder;
            }
            // The element is placed where the first glyph starts, before any advance.
            Matrix start = m_textMatrix.Clone();
            StringBuilder text = new StringBuilder();

            foreach (object item in items)
            {
                if (item is double)
                {
                    double adjust = (double)item / 1000.0;
                    // A negative TJ number widens the gap. When -adjust reaches SpaceMinSize, one
                    // space is added unless the text already ends in a space. Example: -300 gives
                    // 0.3, so with SpaceMinSize 0.25 a space is inserted.
                    if (-adjust >= font.SpaceMinSize && font.SpaceMinSize > 0 && text.Length > 0 && text[text.Length - 1] != ' ')
                    {
                        text.Append(' ');
                    }
                    // Example: -250 at size 12 and scaling 1 moves the next glyph right by 3
                    // units.
                    m_textMatrix.Multiply(new Matrix(1, 0, 0, 1, (float)(-adjust * size * scaling), 0), MatrixOrder.Prepend);
                    continue;
                }
                string codes = ((ShownString)item).Value;
                double advance = 0;
                // Codes are one or two bytes wide, as the decoder reports. Two-byte codes are
                // big-endian, and a dangling last byte is paired with 0.
                for (int i = 0; i < codes.Length; i += decoder.CodeLength)
                {
                    int code = codes[i];
                    if (decoder.CodeLength == 2)
                    {
                        code = (code << 8) | (i + 1 < codes.Length ? codes[i + 1] : 0);
                    }
                    text.Append(decoder.ToUnicode(code));
                    // Word spacing applies only to the single-byte code 32; character spacing
                    // applies to every code.
                    double spacing = m_charSpacing + (decoder.CodeLength == 1 && code == 32 ? m_wordSpacing : 0);
                    // Example: width 500, size 10, spacing 0 and scaling 1 advance the position by
                    // 5 units.
                    advance += (decoder.GetWidth(code) / 1000.0 * size + spacing) * scaling;
                }
                // The advance is applied once per string, after all of its glyphs.
                m_textMatrix.Multiply(new Matrix(1, 0, 0, 1, (float)advance, 0), MatrixOrder.Prepend);
            }

            // Every character in Unicode category C (control, format, surrogate, private use,
            // unassigned) is removed except tab, CR and LF.
            string final = Regex.Replace(text.ToString(), @"[\p{C}-[\t\r\n]]+", string.Empty);
            // Whitespace-only text writes nothing and reports nothing shown, though the matrix has
            // already advanced.
            if (final.Trim().Length == 0)
            {
                return false;
            }

            // Mode 3 text is still written; only the flags record which kind was seen.
            if (state.TextRenderingMode == 3)
            {
                FoundTransparent = true;
            }
            else
            {
                FoundNonTransparent = true;
            }

            WriteText(pen, final, start, state, pageIndex, markedContent);
            return true;
        }

        private void WriteText(XmlWriter pen, string text, Matrix textMatrix, GraphicState state, int pageIndex, MarkedContent markedContent)
        {
            // Glyph space is upright with y down, so it is flipped into text space, placed by the
            // text and current transformation matrices, then flipped to the top-left page origin
            // and scaled to 96 DPI, the same way paths are placed.
            using (Matrix m = new Matrix(state.Scaling, 0, 0, -1, 0, (float)m_rise))
            using (Matrix page = new Matrix(1, 0, 0, -1, 0, m_pageHeight))
            {
                // Example: with identity matrices, no rise and a page height of 792, a text origin
                // at (72, 720) lands at y = 72 before DPI scaling.
                m.Multiply(textMatrix, MatrixOrder.Append);
                m.Multiply(state.CurrentTransform, MatrixOrder.Append);
                m.Multiply(page, MatrixOrder.Append);
                m.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix, MatrixOrder.Append);

                Color color = state.CurrentColor.Color;
                pen.WriteStartElement("text");
                pen.WriteAttributeString("xml", "space", "", "preserve");
                pen.WriteAttributeString("font", GetFontResourceId(state.FontInfo.FontId, pageIndex));
                pen.WriteAttributeString("font-size", state.FontInfo.FontSize.ToString(CultureInfo.InvariantCulture));
                // Alpha is dropped; only RGB goes into the colour attribute.
                pen.WriteAttributeString("color", string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B));
                string href = GetHref(markedContent, pageIndex);
                if (href != null)
                {
                    pen.WriteAttributeString("href", href);
                }
                pen.WriteAttributeString("use-transform", bool.TrueString);
                float[] e = m.Elements;
                pen.WriteAttributeString("transform", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}, {4}, {5}", e[0], e[1], e[2], e[3], e[4], e[5]));
                pen.WriteString(text);
                pen.WriteEndElement();
            }
        }

        /// <summary>
        /// The resource id of the font as ResourcesProcessor registered it; an unregistered font
        /// is shown in the default font.
        /// </summary>
        private string GetFontResourceId(string fontId, int pageIndex)
        {
            // -1 stands for no registered key.
            int id = fontId == null ? -1 : m_resourceHandler.GetResourceKey(fontId);
            if (id == -1)
            {
                id = m_resourceHandler.GetResourceKey(PDFFont.DefaultFont.Name);
            }
            if (id == -1)
            {
                return string.Empty;
            }
            // Each resource id is added to a page's list only once.
            if (!m_resourceHandler.PageResourceIds[pageIndex].Contains(id))
            {
                m_resourceHandler.PageResourceIds_Add(pageIndex, id);
            }
            return id.ToString();
        }

        /// <summary>
        /// Text marked as the content of a link annotation carries the link's URI.
        /// </summary>
        private string GetHref(MarkedContent markedContent, int pageIndex)
        {
            // The chain runs LogicalParent, then A, then URI; a missing link at any step means no
            // href.
            DictionaryObject annotation = markedContent == null ? null : m_doc.ResolvePdfObject<DictionaryObject>(markedContent.LogicalParent);
            DictionaryObject action = annotation == null ? null : m_doc.ResolvePdfObject<DictionaryObject>(annotation.GetValue("A"));
            StringObject uri = action == null ? null : m_doc.ResolvePdfObject<StringObject>(action.GetValue("URI"));
            if (uri == null || string.IsNullOrEmpty(uri.value))
            {
                return null;
            }
            // The URI is registered as a hyperlink resource and its id becomes the href; a null id
            // means no href.
            int? id = LinksUtils.HandlePlainTextAsHyperlink(uri.value, m_document, m_resourceHandler, pageIndex);
            return id.HasValue ? id.Value.ToString() : null;
        }

        private static double Number(List<object> operands, int index)
        {
            // A missing or non-numeric operand reads as 0.
            return index < operands.Count && operands[index] is double ? (double)operands[index] : 0;
        }

        private static string Operands(List<object> operands)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object operand in operands)
            {
                // Each operand is written back as text after a space, with numbers in invariant
                // culture.
                sb.Append(' ').Append(operand is double ? ((double)operand).ToString(CultureInfo.InvariantCulture) : operand.ToString());
            }
            return sb.ToString();
        }

        private static string ReadToken(string content, ref int crtPos, int skip)
        {
            // skip steps over a prefix, such as the solidus of a name.
            crtPos += skip;
            int start = crtPos;
            // The token ends at whitespace or at a delimiter, as the char extension methods report
            // them.
            while (crtPos < content.Length && !content[crtPos].WhiteSpace() && !content[crtPos].Delimiter())
            {
                crtPos++;
            }
            return content.Substring(start, crtPos - start);
        }

        private static void SkipDictionary(string content, ref int crtPos)
        {
            int depth = 0;
            // Nested << and >> pairs are counted, and crtPos ends just past the matching >>, or at
            // the end of the content if none is found.
            for (; crtPos < content.Length - 1; crtPos++)
            {
                if (content[crtPos] == '<' && content[crtPos + 1] == '<') { depth++; crtPos++; }
                else if (content[crtPos] == '>' && content[crtPos + 1] == '>') { depth--; crtPos++; if (depth == 0) break; }
            }
            crtPos++;
        }

        /// <summary>
        /// Reads a literal string (7.3.4.2) and returns its bytes as characters.
        /// </summary>
        private static string ReadLiteral(string content, ref int crtPos)
        {
            StringBuilder sb = new StringBuilder();
            int depth = 0;
            // Balanced unescaped parentheses are kept as text; depth counts them so that only the
            // matching ) ends the string.
            for (crtPos++; crtPos < content.Length; crtPos++)
            {
                char ch = content[crtPos];
                if (ch == '(') depth++;
                else if (ch == ')' && depth-- == 0) break;
                else if (ch == '\\' && crtPos + 1 < content.Length)
                {
                    ch = content[++crtPos];
                    int octal = 0, digits = 0;
                    // Up to three octal digits form one character: \0053 gives character 5, then
                    // '3'. Larger values such as \777 keep the low 8 bits.
                    while (digits < 3 && ch >= '0' && ch <= '7')
                    {
                        octal = octal * 8 + (ch - '0');
                        digits++;
                        if (digits < 3 && crtPos + 1 < content.Length && content[crtPos + 1] >= '0' && content[crtPos + 1] <= '7') ch = content[++crtPos];
                        else break;
                    }
                    if (digits > 0) { sb.Append((char)(octal & 0xff)); continue; }
                    // Any other escaped character, such as \(, \) or \\, is kept as itself.
                    switch (ch)
                    {
                        case 'n': ch = '\n'; break;
                        case 'r': ch = '\r'; break;
                        case 't': ch = '\t'; break;
                        case 'b': ch = '\b'; break;
                        case 'f': ch = '\f'; break;
                        // A backslash before a line end (CR, LF or CR LF) continues the string
                        // without adding anything.
                        case '\r':
                            if (crtPos + 1 < content.Length && content[crtPos + 1] == '\n') crtPos++;
                            continue;
                        case '\n': continue;
                    }
                }
                // Non-ASCII characters are turned back into their byte values.
                sb.Append(ToByte(ch));
            }
            // Steps past the closing parenthesis.
            crtPos++;
            return sb.ToString();
        }

        private static string ReadHex(string content, ref int crtPos)
        {
            // The string ends at the first >, whitespace inside it is ignored, and an odd digit
            // count is padded with 0, so <901FA> reads as 90 1F A0.
            int end = content.IndexOf('>', crtPos);
            if (end < 0) end = content.Length;
            string hex = Regex.Replace(content.Substring(crtPos + 1, end - crtPos - 1), @"\s", "");
            if (hex.Length % 2 == 1) hex += "0";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                sb.Append((char)Convert.ToInt32(hex.Substring(i, 2), 16));
            }
            crtPos = end + 1;
            return sb.ToString();
        }

        /// <summary>
        /// The content was read as windows-1252 text; this gives a character its byte value back.
        /// </summary>
        private static char ToByte(char ch)
        {
            // ASCII maps to itself; any other character is encoded with DefaultEncoding and its
            // first byte is taken.
            return ch < 128 ? ch : (char)GlobalConstants.DefaultEncoding.GetBytes(new[] { ch })[0];
        }

        /// <summary>
        /// Wrapping string operands lets the showing operators tell them apart from names, which
        /// are plain strings starting with a solidus.
        /// </summary>
        private class ShownString
        {
            public readonly string Value;
            public ShownString(string value) { Value = value; }
        }
    }
}
