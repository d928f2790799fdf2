using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;
using RallaRen.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Enum type used to identify a control wordon the RTF_control_word enum
    /// </summary>
    sealed class ControlWordType
    {
        /// <summary>
        /// Text of the control word without its leading backslash, as returned by ToString.
        /// </summary>
        private readonly string m_name;
        /// <summary>
        /// Kept alongside the name but never read by the members shown here.
        /// </summary>
        private readonly int m_value;

        /// <summary>
        /// Constructor
        /// </summary>
        private ControlWordType(int val, string name)
        {
            m_value = val;
            m_name = name;
        }

        /// <summary>
        /// Overides the true value of this object with the string value of the control word
        /// </summary>
        public override string ToString() { return m_name; }

        /// <summary>
        /// Field instruction control word
        /// </summary>
        internal static readonly ControlWordType FieldInstruction = new ControlWordType(1, "fldinst");

        /// <summary>
        /// Inserted revision identifiers control word
        /// </summary>
        internal static readonly ControlWordType InsertedRSID = new ControlWordType(2, "insrsid");
    }

    /// <summary>
    /// RTF Util class
    /// </summary>
    static class RtfUtil
    {
        internal const string EXTERNAL = "|external";
        internal const string INTERNAL = "|internal";
        internal const string HYPERLINK = "HYPERLINK";
        internal const string FIELD_INSTRUCTION = "fldinst";
        internal const string LOCAL_LINK = "\\\\l";
        /// <summary>
        /// Two double-quote characters, used to spot an empty quoted field argument.
        /// </summary>
        internal const string EMPTY_VALUE = "\"\"";
        internal const string HYPERLINK_SOURCE = "\\hlsrc";
        internal const string MAILTO = "mailto:";

        /// <summary>
        /// Calculates link candidate for given path location
        /// </summary>
        /// <param name="value"> given path</param>
        /// <returns>Link Candidate</returns>
        internal static string ComposeLinkCandidate(string value)
        {
            // Null or empty input yields null rather than an empty candidate.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Absolute URLs. It is important to check for URI validity here because without it other
            // characters will sneak in as valid ones.
            var computedValue = new StringBuilder();
            if (RegexUtils.IsValidEmail(value))
            {
                if (!computedValue.ToString().StartsWith(MAILTO))
                    computedValue = new StringBuilder(MAILTO);
                computedValue.Append(value);
                computedValue.Append(EXTERNAL);
            }
            else if (RegexUtils.IsValidUrl(value))
            {
                computedValue.Append(value);
                computedValue.Append(EXTERNAL);
            }
            else
            {
                computedValue.Append(value);
                computedValue.Append(INTERNAL);
            }
            return computedValue.ToString();
        }

        /// <summary>
        /// reads data from the stream to get the name of a resource
        /// *****we need this method because the fontname may contain any kind of symbols
        ///and ReadKeyword works with atoi
        /// </summary>
        /// <returns></returns>
        internal static string ReadDataAsText(Stream stream)
        {
            // Reads a run of raw bytes up to the next '{', '}' or '\', skipping CR and LF, so
            // names with any symbol survive intact.
            if (stream == null) { return string.Empty; }
            var text = new StringBuilder();
            int endData;
            const int startComment = 123;
            const int endComment = 125;
            const int escapeChar = 92;
            const int retChar = 13;
            const int newLineChar = 10;
            endData = stream.ReadByte();
            // Stops at a group or escape delimiter so the caller can parse it next.
            while (endData != startComment && endData != endComment && endData != escapeChar)
            {
                if (endData == retChar || endData == newLineChar)
                {
                    endData = stream.ReadByte();
                    // End of stream ends the loop early; the seek below then steps back over the
                    // final byte already read.
                    if (endData == -1) break;
                }
                else
                {
                    text.Append((char)endData);
                    endData = stream.ReadByte();
                    if (endData == -1) break;
                }
            }
            // Backs up one byte so the delimiter that ended the run is read again by the caller.
            stream.Seek(-1, SeekOrigin.Current); // put back the new Unicoded char
            return text.ToString();
        }


        /// <summary>
        /// Filters the comments environment of a certain font, we do this to simplify the Reading step when the font comments are 
        /// interweaved with the text
        /// </summary>
        /// <param name="inp"></param>
        /// <returns></returns>
        internal static string RemoveFontComments(string inp)
        {
            // Sanitizes before scanning; whatever lies inside braces is dropped and only the
            // braces are kept, so "A{x}B" becomes "A{}B".
            inp = Utils.Sanitize(inp.Trim(), InputFormat.Rtf, Utils.SanitizeType.FullSanitize);
            var result = new StringBuilder();
            for (var i = 0; i < inp.Length; i++)
            {
                if (inp[i] == '{')
                {
                    result.Append(inp[i++]);//also move the position
                    // An unclosed '{' makes this loop read past the end of the string and throw.
                    while (inp[i] != '}')
                    {
                        i++;
                    }
                }
                result.Append(inp[i]);
            }
            return result.ToString();
        }


        /// <summary>
        /// Detects and captures full name of the control word and
        /// the numeric value as argument of the control word
        /// </summary>
        internal static string ReadControlWord(Stream stream)
        {
            if (stream == null) { return string.Empty; }
            // Returns -1 at end of stream, which becomes an unusual char and is returned as a
            // one-character symbol.
            var charRead = stream.ReadByte();

            var controlWordValue = new StringBuilder();

            // case 1.0: control word may have a char in place of word name
            if (!char.IsLetterOrDigit((char)charRead))
            {
                controlWordValue.Append((char)charRead);
                return controlWordValue.ToString();
            }

            // control word followed by a name
            var controlWordName = new StringBuilder();
            // The name is letters only; a numeric parameter follows with no separator, so "fs24"
            // splits as "fs" then "24".
            while (char.IsLetter((char)charRead))
            {
                controlWordName.Append((char)charRead);
                charRead = stream.ReadByte();
            }
            var arg = new StringBuilder();
            // An optional minus sign belongs to the parameter, as in "li-360".
            if (charRead == '-') // in case of negative parameters
            {
                arg.Append((char)charRead);
                charRead = stream.ReadByte();
            }
            if (char.IsDigit((char)charRead))
            {
                arg.Append((char)charRead);
                charRead = stream.ReadByte();
                while (char.IsDigit((char)charRead))
                {
                    arg.Append((char)charRead);
                    charRead = stream.ReadByte();
                }
            }
            // The byte that ended the word is pushed back so the caller reads it as the next
            // token.
            stream.Seek(-1, SeekOrigin.Current);
            // The name and parameter are joined with no separator, so the caller must split them
            // again.
            controlWordName = controlWordName.Append(arg);

            // the result
            return controlWordName.ToString();
        }

        /// <summary>
        /// Finds the link candidate value in a specified
        /// dictionary of attributes.
        /// </summary>
        /// <param name="attr">A collection of key-value pairs representing each token attribute</param>
        /// <param name="state">current state to check if hlloc attribute contains link</param>
        /// <param name="rtfDocument">current rtf document to check for Bookmarks</param>
        internal static void AddHrefAttribute(Dictionary<string, string> attr, RTFReaderState state,
                                                    RTFDocument rtfDocument)
        {
            var linkValue = new StringBuilder();
            // Nothing is added when no link is open in the current state.
            if (!string.IsNullOrEmpty(state.CurrentLink))
            {
                //Hyperlink Candidate
                linkValue.Append(state.CurrentLink);
                //Relative hyperlink
                if (state.IsLocalLink)
                {
                    linkValue.Append(INTERNAL);
                }
                else
                {
                    //Absolute hyperlink
                    linkValue.Append(EXTERNAL);
                    // Only external links are recorded in LinkKeys, stored with the "|external"
                    // suffix.
                    rtfDocument.LinkKeys.Add(linkValue.ToString());
                }
                // The href holds the bare link, without the internal or external suffix; Add
                // throws if href is already present.
                attr.Add("href", state.CurrentLink);
            }
        }

        /// <summary>
        ///cruise through the font table and return the charset associated with the current font
        /// </summary>
        /// <param name="fontID"></param>
        /// <returns></returns>
        internal static int GetCharSetFromFont(int fontID, List<string> fontTable)
        {
            // Defaults to charset 0 when the font or its fcharset word is not found.
            var retVal = new StringBuilder("0");
            var target = "\\f" + fontID.ToString();
            foreach (var item in fontTable)
            {
                // Substring match, so "\f1" also matches "\f10" entries; the first matching entry
                // wins.
                if (item.Contains(target))
                {
                    var attrs = item.Split('\\');
                    foreach (var attr in attrs)
                    {
                        if (attr.StartsWith("fcharset"))
                        {
                            string tempName = attr.Substring("fcharset".Length);
                            for (int i = 0; i < tempName.Length; i++)
                            {
                                // Only the leading digits count, so "fcharset238 Arial" yields
                                // 238.
                                if (tempName[i] >= '0' && tempName[i] <= '9')//number(1)--256(3 digits+)
                                    retVal.Append(tempName[i]);
                                else
                                    break;
                            }
                            // A bare "fcharset" with no digits still parses because the builder
                            // starts with "0"; digits are appended after it, so "fcharset1"
                            // becomes "01" and parses as 1.
                            return int.Parse(retVal.ToString());
                        }
                    }
                }
            }
            return int.Parse(retVal.ToString());
        }

        /// <summary>
        ///cruise through the font table and return the font name of the current font
        /// </summary>
        /// <param name="fontID"></param>
        /// <returns></returns>
        internal static string GetFontNameFromId(int fontID, List<string> fontTable)
        {
            // The name is taken from the first uppercase letter to the end of the entry, so
            // lowercase-initial names are not found.
            var fontName = "";
            var target = "\\f" + fontID.ToString();
            foreach (var item in fontTable)
            {
                if (item.Contains(target))
                {
                    for (var i = 0; i < item.Length; i++)
                    {
                        if (char.IsUpper(item[i]))
                        {
                            fontName = item.Substring(i);
                            break;
                        }
                    }
                    break;
                }
            }
            if (fontName == string.Empty)
            {
                // Falls back to the default layout font when no entry matches or no uppercase
                // letter is present.
                return LayoutInfo.DefaultFontName;
            }
            return fontName;
        }
    }
}
