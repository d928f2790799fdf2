using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Kind of a value in a declaration
    /// </summary>
    internal enum TermType { Keyword, Number, String, Url, Hex, Function }

    /// <summary>
    /// One value of a declaration, such as 1px, solid, #f00 or rgb(1,2,3)
    /// </summary>
    internal class Term
    {
        public TermType Type { get; set; }
        /// <summary>
        /// The text of the value: a number without its unit, a string without quotes, a function's arguments
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Unit of a number (px, pt, %), or the name of a function
        /// </summary>
        public string Unit { get; set; }
        /// <summary>
        /// Separator written before this term: ' ', ',' or '/'
        /// </summary>
        public char Separator { get; set; }

        public bool IsColor
        {
            get
            {
                switch (Type)
                {
                    case TermType.Hex: return true;
                    case TermType.Function: return Unit == "rgb" || Unit == "rgba";
                    case TermType.Keyword:
                        Color c = Color.FromName(Value);
                        return c.IsKnownColor && !c.IsSystemColor;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// The colour of a hex, rgb() or named value; an unknown name gives an empty colour
        /// </summary>
        public Color ToColor()
        {
            if (Type == TermType.Hex)
            {
                string hex = Value.Length == 3 ? string.Concat(Value.Select(ch => new string(ch, 2))) : Value;
                int rgb;
                return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)
                    ? Color.FromArgb(unchecked((int)0xFF000000) | rgb) : Color.Empty;
            }
            if (Type == TermType.Function && IsColor)
            {
                string[] args = Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length < 3)
                    return Color.Empty;
                int[] parts = args.Take(3).Select(p => p.Trim().EndsWith("%")
                    ? (int)Math.Round(ParseNumber(p.Trim().TrimEnd('%')) * 255 / 100)
                    : (int)ParseNumber(p)).Select(v => Math.Max(0, Math.Min(255, v))).ToArray();
                return Color.FromArgb(parts[0], parts[1], parts[2]);
            }
            return Color.FromName(Value);
        }

        static double ParseNumber(string text)
        {
            return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            switch (Type)
            {
                case TermType.String: return "'" + Value + "'";
                case TermType.Url: return "url(" + Value + ")";
                case TermType.Hex: return "#" + Value;
                case TermType.Function: return Unit + "(" + Value + ")";
                case TermType.Number: return Value + Unit;
                default: return Value;
            }
        }
    }

    /// <summary>
    /// The values of a declaration
    /// </summary>
    internal class Expression
    {
        public List<Term> Terms { get; } = new List<Term>();

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (Term term in Terms)
            {
                if (text.Length > 0)
                    text.Append(term.Separator == ' ' ? " " : term.Separator + " ");
                text.Append(term);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A property and its values, such as color: red
    /// </summary>
    internal class Declaration
    {
        public string Name { get; set; }
        public Expression Expression { get; set; } = new Expression();
        public bool Important { get; set; }
    }

    /// <summary>
    /// One compound part of a selector, such as div.note or #main, with the combinator that joins it to the part before
    /// </summary>
    internal class SimpleSelector
    {
        /// <summary>
        /// The tag name, lower case, or null for none or *
        /// </summary>
        public string ElementName { get; set; }
        /// <summary>
        /// The class, several joined by '.'
        /// </summary>
        public string Class { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Attribute conditions and pseudo classes, as written
        /// </summary>
        public string Condition { get; set; }
        /// <summary>
        /// ' ' for a descendant, '>', '+' or '~'; ' ' for the first part
        /// </summary>
        public char Combinator { get; set; } = ' ';

        /// <summary>
        /// Whether the part can apply to an element of this tag with the given class and id alone
        /// </summary>
        public bool Matches(string elementName, string cssClass, string id)
        {
            return Condition == null
                && (ElementName == null || string.Equals(ElementName, elementName, StringComparison.OrdinalIgnoreCase))
                && Class == cssClass && ID == id;
        }
    }

    /// <summary>
    /// A selector: its parts from the outermost to the element it styles
    /// </summary>
    internal class Selector
    {
        public List<SimpleSelector> SimpleSelectors { get; } = new List<SimpleSelector>();
    }

    /// <summary>
    /// The selectors of a rule and the declarations they share
    /// </summary>
    internal class RuleSet
    {
        public List<Selector> Selectors { get; } = new List<Selector>();
        public List<Declaration> Declarations { get; set; } = new List<Declaration>();
    }

    /// <summary>
    /// The rules read from a text
    /// </summary>
    internal class ParseResult
    {
        public List<RuleSet> RuleSets { get; } = new List<RuleSet>();
    }

    /// <summary>
    /// A style sheet, with the look-ups that pick the rules whose first selector part names an element by tag, class or id
    /// </summary>
    internal class CSSDocument : ParseResult
    {
        /// <summary>
        /// Rules whose first part is the tag alone (or *), in document order
        /// </summary>
        public List<RuleSet> GetElementProperties(string elementName)
        {
            return Select(elementName, null, null).ToList();
        }

        /// <summary>
        /// Rules whose first part is the class, alone or on this tag
        /// </summary>
        public IEnumerable<RuleSet> GetClassPropertiesFromStyles(string elementName, string cssClass)
        {
            return Select(elementName, cssClass, null);
        }

        /// <summary>
        /// Rules whose first part is the id, alone or on this tag; none for a null id
        /// </summary>
        public IEnumerable<RuleSet> GetElementPropertiesFromId(string elementName, string id)
        {
            return string.IsNullOrEmpty(id) ? Enumerable.Empty<RuleSet>() : Select(elementName, null, id);
        }

        /// <summary>
        /// Each matching rule narrowed to its matching selectors, so that another selector of the group does not apply;
        /// those that also name the tag come after, being more specific, and each kind stays in document order
        /// </summary>
        IEnumerable<RuleSet> Select(string elementName, string cssClass, string id)
        {
            var result = new List<RuleSet>();
            foreach (RuleSet set in RuleSets)
            {
                var matching = new RuleSet { Declarations = set.Declarations };
                matching.Selectors.AddRange(set.Selectors.Where(s => s.SimpleSelectors[0].Matches(elementName, cssClass, id)));
                if (matching.Selectors.Count > 0)
                    result.Add(matching);
            }
            return result.OrderBy(set => set.Selectors.Any(s => s.SimpleSelectors[0].ElementName != null));
        }
    }

    /// <summary>
    /// Reads CSS text into rule sets. At-rules (@media, @import...) are skipped; a declaration
    /// without a colon or a value is dropped; an unclosed block ends with the text; text with no block fails.
    /// </summary>
    internal class CSSParser
    {
        string m_text;
        int m_pos;

        public CSSDocument ParseText(string text)
        {
            m_text = StripComments(text);
            m_pos = 0;
            var document = new CSSDocument();
            while (true)
            {
                SkipSpace();
                if (m_pos >= m_text.Length)
                    break;
                if (m_text[m_pos] == '@')
                {
                    SkipAtRule();
                    continue;
                }
                int open = m_text.IndexOf('{', m_pos);
                if (open < 0)
                    throw new FormatException("Selector without a block at " + m_pos + ": " + m_text.Substring(m_pos));
                string selectors = m_text.Substring(m_pos, open - m_pos);
                m_pos = open + 1;
                int close = FindEnd(m_text, m_pos, '}');
                string body = m_text.Substring(m_pos, close - m_pos);
                m_pos = Math.Min(close + 1, m_text.Length);

                var set = new RuleSet();
                foreach (string selector in Split(selectors, ','))
                    if (selector.Trim().Length > 0)
                        set.Selectors.Add(ParseSelector(selector));
                foreach (string declaration in Split(body, ';'))
                {
                    int colon = declaration.IndexOf(':');
                    Declaration parsed = colon > 0 ? ParseDeclaration(declaration.Substring(0, colon), declaration.Substring(colon + 1)) : null;
                    if (parsed != null && parsed.Expression.Terms.Count > 0)
                        set.Declarations.Add(parsed);
                }
                if (set.Selectors.Count > 0)
                    document.RuleSets.Add(set);
            }
            return document;
        }

        static string StripComments(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 1;
                    result.Append(' ');
                }
                else if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0 || string.CompareOrdinal(text, i, "-->", 0, 3) == 0)
                {
                    i += text[i] == '<' ? 3 : 2;
                    result.Append(' ');
                }
                else
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        void SkipSpace()
        {
            while (m_pos < m_text.Length && char.IsWhiteSpace(m_text[m_pos]))
                m_pos++;
        }

        /// <summary>
        /// Skips an at-rule to its ';' or past its block
        /// </summary>
        void SkipAtRule()
        {
            int end = FindEnd(m_text, m_pos, ';', '{');
            if (end < m_text.Length && m_text[end] == '{')
                end = FindEnd(m_text, end + 1, '}');
            m_pos = Math.Min(end + 1, m_text.Length);
        }

        /// <summary>
        /// Index of the first of the stop characters outside strings, brackets and nested blocks, or the text's length
        /// </summary>
        static int FindEnd(string text, int start, params char[] stops)
        {
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '"' || ch == '\'')
                {
                    int quote = text.IndexOf(ch, i + 1);
                    i = quote < 0 ? text.Length : quote;
                }
                else if (depth == 0 && stops.Contains(ch))
                    return i;
                else if (ch == '(' || ch == '[' || ch == '{')
                    depth++;
                else if ((ch == ')' || ch == ']' || ch == '}') && depth > 0)
                    depth--;
            }
            return text.Length;
        }

        static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            for (int start = 0; start <= text.Length;)
            {
                int end = FindEnd(text, start, separator);
                parts.Add(text.Substring(start, end - start));
                start = end + 1;
            }
            return parts;
        }

        static Selector ParseSelector(string text)
        {
            var selector = new Selector();
            char combinator = ' ';
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }
                if (ch == '>' || ch == '+' || ch == '~')
                {
                    combinator = ch;
                    i++;
                    continue;
                }
                var part = new SimpleSelector { Combinator = combinator };
                combinator = ' ';
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '>' && text[i] != '+' && text[i] != '~')
                {
                    char kind = text[i];
                    if (kind == '[' || kind == ':')
                    {
                        int end = kind == '[' ? FindEnd(text, i + 1, ']') + 1 : ReadName(text, i + 1);
                        if (end < text.Length && text[end] == '(')
                            end = FindEnd(text, end + 1, ')') + 1;
                        end = Math.Min(end, text.Length);
                        part.Condition += text.Substring(i, end - i);
                        i = end;
                        continue;
                    }
                    int nameStart = kind == '.' || kind == '#' ? i + 1 : i;
                    int nameEnd = ReadName(text, nameStart);
                    if (nameEnd == nameStart && kind != '*')
                        throw new FormatException("Unexpected '" + kind + "' in selector " + text.Trim());
                    string name = text.Substring(nameStart, nameEnd - nameStart);
                    if (kind == '.')
                        part.Class = part.Class == null ? name : part.Class + "." + name;
                    else if (kind == '#')
                        part.ID = name;
                    else if (kind != '*')
                        part.ElementName = name.ToLowerInvariant();
                    i = Math.Max(nameEnd, i + 1);
                }
                selector.SimpleSelectors.Add(part);
            }
            return selector;
        }

        static int ReadName(string text, int i)
        {
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_'))
                i++;
            return i;
        }

        static Declaration ParseDeclaration(string name, string value)
        {
            var declaration = new Declaration { Name = name.Trim().ToLowerInvariant() };
            int bang = value.LastIndexOf('!');
            if (bang >= 0 && value.Substring(bang + 1).Trim().Equals("important", StringComparison.OrdinalIgnoreCase))
            {
                declaration.Important = true;
                value = value.Substring(0, bang);
            }
            char separator = ' ';
            int i = 0;
            while (i < value.Length)
            {
                char ch = value[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }
                if (ch == ',' || ch == '/')
                {
                    separator = ch;
                    i++;
                    continue;
                }
                var term = new Term { Separator = separator };
                separator = ' ';
                if (ch == '"' || ch == '\'')
                {
                    int end = FindEnd(value, i, ' ', ',', '/') ;
                    term.Type = TermType.String;
                    term.Value = value.Substring(i + 1, end - i - 1).TrimEnd(ch);
                    i = end;
                }
                else if (ch == '#')
                {
                    int end = ReadName(value, i + 1);
                    term.Type = TermType.Hex;
                    term.Value = value.Substring(i + 1, end - i - 1);
                    i = end;
                }
                else if (char.IsDigit(ch) || ch == '.' || ((ch == '-' || ch == '+') && i + 1 < value.Length && (char.IsDigit(value[i + 1]) || value[i + 1] == '.')))
                {
                    int end = i + 1;
                    while (end < value.Length && (char.IsDigit(value[end]) || value[end] == '.'))
                        end++;
                    int unitEnd = end < value.Length && value[end] == '%' ? end + 1 : ReadName(value, end);
                    term.Type = TermType.Number;
                    term.Value = value.Substring(i, end - i);
                    term.Unit = value.Substring(end, unitEnd - end).ToLowerInvariant();
                    i = unitEnd;
                }
                else
                {
                    int end = Math.Max(ReadName(value, i), i + 1);
                    string word = value.Substring(i, end - i);
                    if (end < value.Length && value[end] == '(')
                    {
                        int close = FindEnd(value, end + 1, ')');
                        term.Unit = word.ToLowerInvariant();
                        term.Type = term.Unit == "url" ? TermType.Url : TermType.Function;
                        term.Value = value.Substring(end + 1, close - end - 1).Trim();
                        if (term.Type == TermType.Url)
                            term.Value = term.Value.Trim('"', '\'');
                        end = Math.Min(close + 1, value.Length);
                    }
                    else
                    {
                        term.Type = TermType.Keyword;
                        term.Value = word;
                    }
                    i = end;
                }
                declaration.Expression.Terms.Add(term);
            }
            return declaration;
        }
    }
}
