using System;
using System.Text.RegularExpressions;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;
using RallaRen.LayoutEngine;
namespace RallaRen
{
    internal struct HtmlPart
    {
        public HtmlPartType Type;
        public string Text;
        public static HtmlPart Empty;

        public HtmlPart(HtmlPartType type, string text)
        {
            Type = type;
            Text = text;

            if (type == HtmlPartType.Text)
            {
                ProcessText();
            }
        }

        public void ProcessText()
        {
            // Comments are removed first, so the looser "<!...>" pattern below cannot stop at a
            // '>' inside a comment.
            Regex r = new Regex("<!--.*?-->", System.Text.RegularExpressions.RegexOptions.Singleline);
            Text = r.Replace(Text, "");

            r = new Regex("<!.*?>", System.Text.RegularExpressions.RegexOptions.Singleline);
            Text = r.Replace(Text, "");

            // Any stray markup left in text is dropped before entities are decoded. Decoded text
            // such as "&lt;b&gt;" therefore stays as literal characters.
            r = new Regex("<.*?>", System.Text.RegularExpressions.RegexOptions.Singleline);
            Text = r.Replace(Text, "");
            Text = System.Web.HttpUtility.HtmlDecode(Text);
        }

        public static string GetAttributeValue(string partText, string attr)
        {
            // Only the first match is used. The quoted, single-quoted or bare value follows
            // "attr=". The greedy ".*" lets the attribute appear anywhere in the tag.
            Regex r = new Regex("<[a-z]+.*\\s+(" + attr + ")\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s >]*)", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            MatchCollection mc = r.Matches(partText);

            if (mc.Count == 0) return null;

            // The match is cut where the matched attribute name starts, so the text starts
            // at "attr=".
            string val = mc[0].Value.Substring(mc[0].Groups[1].Index - mc[0].Index);

            int eq = val.IndexOf("=");
            if (eq == -1) return null;

            string rval = val.Substring(eq);
            rval = rval.TrimStart('=');

            // An empty value is returned as an empty string, not null. Null means that the
            // attribute is absent.
            if (string.IsNullOrEmpty(rval))
            {
                return rval;
            }

            // Quotes are trimmed only when the value ends in the same kind of quote.
            if (rval[rval.Length - 1] == '\'')
            {
                rval = rval.Trim('\'');
            }
            else if (rval[rval.Length - 1] == '\"')
            {
                rval = rval.Trim('\"');
            }
            return rval;
        }

        public static string GetAttributeValue(HtmlPart part, string attr)
        {
            return GetAttributeValue(part.Text, attr);
        }

        /// <summary>
        /// This variant returns null for text parts and does not copy the tag text into the result.
        /// </summary>
        private static HtmlTagInfo GetTagInfo(HtmlPart part)
        {
            // If it is not a tag - tag info cannot be built.
            if (part.Type == HtmlPartType.Text)
            {
                return null;
            }

            int start = 0;
            // Find first letter occurance
            for (; start != part.Text.Length; start++)
            {
                if (char.IsLetter(part.Text[start])) break;
            }

            if (start == part.Text.Length) return null;

            int next = start;
            // Get all consequent letter characters
            for (; next != part.Text.Length; next++)
            {
                if (!char.IsLetterOrDigit(part.Text[next])) break;
            }

            string tagName = part.Text.Substring(start, next - start);

            HtmlTagInfo info = new HtmlTagInfo();
            info.Name = tagName.ToLower();
            info.TagType = HtmlTagType.Start;

            // Is end tag (check if links to the left is a backslash - '/'.
            if (start != 0 && part.Text[start - 1] == '/')
            {
                info.TagType = HtmlTagType.End;
            }
            else
            // Is empty tag (check if links to the right is a backslash - '\').
            {
                for (int i = part.Text.Length - 1; i != next - 1; i--)
                {
                    if (char.IsWhiteSpace(part.Text[i]) || part.Text[i] == '>') continue;
                    if (part.Text[i] == '/') info.TagType = HtmlTagType.Empty;
                    break;
                }
            }

            info.ElementType = HtmlTagInfo.GetElementType(info);
            return info;
        }
    }
}
