using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;


namespace RallaRen.DocumentConversion
{
    /// <summary>
    /// Utility methods for clean textual representation of static content
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// types of sanitization methods should be used when invalid XML characters are
        /// detected in the text.
        /// </summary>
        public enum SanitizeType
        {
            /// <summary>
            /// Replaces the invalid input text with a white space
            /// </summary>
            ReplaceWithSpace,
            /// <summary>
            /// Removes the invalid input text
            /// </summary>
            Remove,

            // Other names the callers use for the options above.
            FindAndReplaceOnly = ReplaceWithSpace,
            FullSanitize = Remove,
            Xml = ReplaceWithSpace,
            Normal = ReplaceWithSpace,
            FontName = Remove,
            XmlText = ReplaceWithSpace,
            PreprocessText = ReplaceWithSpace,
            FullOOXml = Remove
        };

        // array to store unsupported Xml chars
        static private Char[] unsupportedXmlChars;

        /// <summary>
        /// Builds the lookup for IndexOfAny once: control characters below 0x20 other than tab,
        /// line feed and carriage return, plus 0xFFFE and 0xFFFF.
        /// </summary>
        static Utils()
        {
            List<Char> chars = new List<Char>(34);

            for (int i = 0; i <= 65535; i++)
            {
                if (CheckUnsupportedXmlChar((Char)i))
                {
                    chars.Add((Char)i);
                }
            }

            unsupportedXmlChars = chars.ToArray();
        }

        #region internal_methods

        /// <summary>
        /// Gets default Tessnet directory for a given solution built based on Tessnet library
        /// </summary>
        internal static string GetDefaultTessnetDir()
        {
            Assembly entry = Assembly.GetEntryAssembly();

            // Determine base directory for this solution build 
            if (entry == null)
            {
                entry = Assembly.GetExecutingAssembly();
            }

            return Path.GetDirectoryName(entry.Location);
        }
        #endregion internal methods

        /// <summary>
        /// Tab, line feed and carriage return are below 0x20 as well, but this check does not
        /// flag them.
        /// </summary>
        private static bool CheckUnsupportedXmlChar(Char c)
        {
            // any unicode character greater then 65533 is not supported
            // range 0x00 - 0x1F is unsupported, except tab, line feed and carriage return

            if (((c < 0x20 && c != '\t' && c != '\n' && c != '\r') || c > 65533))
            {
                return true;
            }

            return false;

        }



        /// <summary>
        /// Get rid of BOM for pdf text
        /// </summary>
        public static String SanitizeBOMTextInPdf(String text, InputFormat inputFormat)
        {
           // Only applies to PDF text that begins with the two characters "þÿ". The text after
           // them is split into characters that follow a '\0' and those that do not, and only
           // letters, digits and spaces are kept.
           if (text.StartsWith("þÿ") && (inputFormat == InputFormat.PDF))
           {
               text = text.Substring(2);
               StringBuilder nullLedText = new StringBuilder();
               StringBuilder plainText = new StringBuilder();
               for (int i = 0; i < text.Length; )
               {
                   if (text[i] == '\0')
                   {
                       i++;
                       if (i < text.Length && (Char.IsLetterOrDigit(text[i]) || (text[i] == ' ')))
                       {
                           nullLedText.Append(text[i]);
                       }
                       i++;
                   }
                   else if (Char.IsLetterOrDigit(text[i]) || (text[i] == ' '))
                   {
                       plainText.Append(text[i]);
                       i++;
                   }
                   else
                   {
                       i++;
                   }
               }
               // Nothing followed a '\0', so only the two leading characters are stripped.
               if (nullLedText.Length == 0) return text;
               // When both collections are the same length, the method picks one of them by
               // comparing their upper-case forms.
               if (nullLedText.Length == plainText.Length)
               {
                   if (nullLedText.ToString() == plainText.ToString())
                   {
                        text = nullLedText.ToString().ToUpper();
                   }
                   else if (nullLedText.ToString().ToUpper() == plainText.ToString())
                   {
                       text = plainText.ToString();
                   }
                   else if (plainText.ToString().ToUpper() == nullLedText.ToString())
                   {
                       text = nullLedText.ToString();
                   }
                   else
                   {
                       text = plainText.ToString();
                   }
               }
               else if(plainText.Length < nullLedText.Length)
               {
                    // The null-led text is longer. Matching leading characters are upper-cased and
                    // its surplus tail is appended; for example "abcd" against "abX" gives "AB" +
                    // "d".
                    StringBuilder temp = new StringBuilder();
                    String nullLedString = nullLedText.ToString();
                    String plainString = plainText.ToString();
                    for (int i = 0; i < plainText.Length; i++)
                    {
                        if(nullLedString[i] ==plainString[i])
                        {
                            temp.Append(nullLedString[i]);
                        }
                    }
                    if(temp.Length >0)
                    {
                        return temp.ToString().ToUpper() + nullLedString.Substring(plainString.Length);
                    }

                    else return nullLedString;
               }
           }
           return text;
        }

        /// <summary>
        /// Sanitizes input by replacing or removing the invalid XML
        /// characters in the text. Valid XML characters include: #x9 | #xA | #xD | [#x20-#xD7FF] | 
        ///[#xE000-#xFFFD] | [#x10000-#x10FFFF].
        /// </summary>
        /// <param name="text">Text containing the potential invalid XML characters</param>
        /// <param name="inputFormat">Input Document format</param>
        /// <param name="st">Options on how to handle invalid XML characters</param>
        /// <returns>Sanitized input with invalid XML characters replaced or removed based
        /// on the sanitization option set ins input 
        ///</returns>
        public static string Sanitize(string text, InputFormat inputFormat, SanitizeType st)
        {
            // Stays null only on the default path's early return, so the final ToString always has
            // a value.
            StringBuilder stringBuilder = null;

            switch (inputFormat)
            {
                case InputFormat.PDF:
                case InputFormat.Xls:
                    // Nul characters are dropped before the general pass, so for PDF and Xls they
                    // are always removed, whichever SanitizeType is given.
                    text = text.Replace("\0", "");
                    int pos = text.IndexOfAny(unsupportedXmlChars);
                    if (pos != -1)
                    {
                        // Surrogate repair runs after the character scan. The scan leaves the
                        // surrogate range alone, so unpaired halves still need replacing.
                        stringBuilder = SanitizeSurrogatePairs(SanitizeGeneral(text, st, pos));
                    }
                    else
                    {
                        stringBuilder = SanitizeSurrogatePairs(text);
                    }
                    break;
                case InputFormat.Msg:
                    stringBuilder = new StringBuilder(text.Length);
                    // For Msg the text ends at the first '\0', and everything after it is
                    // discarded.
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '\0')
                        {
                            break;
                        }
                        stringBuilder.Append(text[i]);
                    }
                    SanitizeGeneral(ref stringBuilder, st);
                    break;
                default:
                    int ind = text.IndexOfAny(unsupportedXmlChars);
                    if (ind != -1)
                    {
                        stringBuilder = SanitizeGeneral(text, st, ind);
                    }
                    else
                    {
                        return text;
                    }
                    break;
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Sanitizes input replacing or removing invalid XML characters from the
        /// input buffer according to the Sanitization option
        /// </summary>
        /// <param name="stringBuilder">Store containing the text used as input</param>
        /// <param name="st">Optons on how to process the invalid XML characters</param>
        private static void SanitizeGeneral(ref StringBuilder stringBuilder, SanitizeType st)
        {
            // Walks from the end so that removals do not shift the indexes still to be visited.
            if (st == SanitizeType.ReplaceWithSpace)
            {
                for (int i = stringBuilder.Length - 1; i >= 0; --i)
                {
                    if (CheckUnsupportedXmlChar(stringBuilder[i]))
                    {
                        stringBuilder[i] = ' ';
                    }
                }
            }
            else if (st == SanitizeType.Remove)
            {
                for (int i = stringBuilder.Length - 1; i >= 0; --i)
                {
                    if (CheckUnsupportedXmlChar(stringBuilder[i]))
                    {
                        stringBuilder.Remove(i, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Requires pos to be the index of the first unsupported character: the characters before
        /// it are copied without checking, and the character at pos is replaced or dropped without
        /// checking.
        /// </summary>
        public static StringBuilder SanitizeGeneral(string text, SanitizeType st, int pos)
        {
            StringBuilder stringBuilder = new StringBuilder(text.Length);

            for (int i = 0; i < pos; i++)
            {
                stringBuilder.Append(text[i]);
            }

            if (st == SanitizeType.ReplaceWithSpace)
            {
                stringBuilder.Append(' ');

                for (int i = pos + 1; i < text.Length; i++)
                {
                    if (CheckUnsupportedXmlChar(text[i]))
                    {
                        stringBuilder.Append(' ');
                    }
                    else
                    {
                        stringBuilder.Append(text[i]);
                    }
                }

            }
            else if (st == SanitizeType.Remove)
            {
                for (int i = pos + 1; i < text.Length; i++)
                {
                    if (!CheckUnsupportedXmlChar(text[i]))
                    {
                        stringBuilder.Append(text[i]);
                    }
                }
            }

            return stringBuilder;
        }

        /// <summary>
        /// Unpaired high or low surrogates are replaced in place with U+0097, and the same builder
        /// is returned.
        /// </summary>
        public static StringBuilder SanitizeSurrogatePairs(StringBuilder sb)
        {
            for (int i = 0; i < sb.Length; i++)
            {
                if (Char.IsHighSurrogate(sb[i]))
                {
                    if (i >= sb.Length - 1 || !Char.IsLowSurrogate(sb[i + 1]))
                    {
                        sb[i] = '\u0097';
                    }
                }
                else if (Char.IsLowSurrogate(sb[i]))
                {
                    if (i == 0 || !Char.IsHighSurrogate(sb[i - 1]))
                    {
                        sb[i] = '\u0097';
                    }
                }
            }

            return sb;
        }

        public static StringBuilder SanitizeSurrogatePairs(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                // Anything below 0xD800 cannot be a surrogate, so it is copied without further
                // checks.
                if (text[i] < '\ud800')
                {
                    sb.Append(text[i]);
                    continue;
                }
                else if (Char.IsHighSurrogate(text[i]))
                {
                    if (i >= text.Length - 1 || !Char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append('\u0097');
                    }
                    else
                    {
                        sb.Append(text[i]);
                    }
                }
                else if (Char.IsLowSurrogate(text[i]))
                {
                    if (i == 0 || !Char.IsHighSurrogate(text[i - 1]))
                    {
                        sb.Append('\u0097');
                    }
                    else
                    {
                        sb.Append(text[i]);
                    }
                }
                else
                {
                    sb.Append(text[i]);
                }
            }

            return sb;
        }

        /// <summary>
        /// Copies content of the input stream to the output stream
        /// </summary>
        /// <param name="sourceStream">Input source stream, must be opened for reading</param>
        /// <param name="targetStream">Output stream, must be open for writing</param>

        public static void WriteTo(Stream sourceStream, Stream targetStream)
        {

            // Copies in 64 KB chunks until Read returns 0; neither stream is flushed or closed
            // here.
            byte[] buffer = new byte[64*1024];

            int cbytesRead;


            while ((cbytesRead = sourceStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                targetStream.Write(buffer, 0, cbytesRead);
            }
        }

   
        
    }



}
