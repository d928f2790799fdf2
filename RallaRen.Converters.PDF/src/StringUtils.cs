#region

using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGeneration.Common;

#endregion

namespace RallaRen
{
    /// <summary>
    ///   String utility methods.
    /// </summary>
    /// <remarks>
    ///   A lot of the methods are based on information retrieved from
    ///   PDF Reference, 2nd Edition, version 1.3.
    /// </remarks>
    internal static class StringUtils
    {
        #region Public Methods

        /// <summary>
        ///   Determines whether the given character ( char ) is a whitespace.
        /// </summary>
        /// <param name = "ch">The character to check.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool WhiteSpace( this char ch )
        {
            return WhiteSpace( (int)ch );
        }

        /// <summary>
        ///   Determines whether the given character ( int ) is a whitespace.
        /// </summary>
        /// <param name = "ch">Character to check.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool WhiteSpace( int ch )
        {
            // NUL counts as whitespace here as well as space, tab, LF, FF and CR.
            return ( ch == NULL || ch == Space || ch == TAB || ch == LF || ch == FF || ch == CR );
        }

        /// <summary>
        ///   Determines whether the given character ( char ) is a delimiter.
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool Delimiter( this char ch )
        {
            return Delimiter( (int)ch );
        }

        /// <summary>
        ///   Determines whether the given character ( int ) is a delimiter.
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool Delimiter( int ch )
        {
            // Only bracket, brace, angle and slash characters count here; '%' and whitespace are
            // not treated as delimiters by this check.
            switch ( ch )
            {
                case '(':
                case ')':
                case '[':
                case ']':
                case '<':
                case '>':
                case '{':
                case '}':
                case '/':
                    return true;
            }
            return false;
        }

        /// <summary>
        ///   Determines whether the given character ( char ) is a HexaDigit.
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool HexaDigit( this char ch )
        {
            return HexaDigit( (int)ch );
        }

        /// <summary>
        ///   Determines whether the given character ( int ) is a HexaDigit.
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool HexaDigit( int ch )
        {
            if ( ( ch >= '0' && ch <= '9' )
                 || ( ch >= 'A' && ch <= 'F' )
                 || ( ch >= 'a' && ch <= 'f' ) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///   Returns the actual hexa code of the character(char).
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   Hex value corresponding to the input char if success; otherwise -1.
        /// </returns>
        public static int GetHex( char ch )
        {
            return GetHex( (int)ch );
        }

        /// <summary>
        ///   Returns the actual hexa code of the character(int).
        /// </summary>
        /// <param name = "ch">The character.</param>
        /// <returns>
        ///   Hex value corresponding to the input char if success; otherwise -1.
        /// </returns>
        public static int GetHex( int ch )
        {
            if ( ch >= '0' && ch <= '9' )
            {
                return ( ch - (int)'0' );
            }
            if ( ch >= 'A' && ch <= 'F' )
            {
                // For example 'C' gives 67 - 65 + 10 = 12.
                return ( ch - (int)'A' + 10 );
            }
            if ( ch >= 'a' && ch <= 'f' )
            {
                return ( ch - (int)'a' + 10 );
            }
            // Callers must check for -1, because zero is a valid digit value.
            return -1;
        }

        /// <summary>
        ///   convert a char from Windows Latin 1 (code page 1252) which was assumed until now to UTF-8 charset.
        /// </summary>
        /// <param name = "value">Character to convert.</param>
        /// <returns>
        ///   Char conversion.
        /// </returns>
        public static char ConvertToUTF8( this char value )
        {
            // This assumes the char fits in one byte, because StringToBytes keeps only the low 8
            // bits of each char.
            byte[] temp = StringToBytes( value.ToString() );
            temp = Encoding.Convert( GlobalConstants.DefaultEncoding, Encoding.UTF8, temp );
            // Only the first decoded char is returned, so a multi-char result loses its later
            // chars.
            return ( Encoding.UTF8.GetChars( temp, 0, temp.Length )[0] );
        }

        /// <summary>
        ///   Convert a hex string into its decimal equivalent.
        /// </summary>
        /// <param name = "hexa">The hex string.</param>
        /// <returns>
        ///   The decimal equivalent.
        /// </returns>
        public static int HexaToDec( this string hexa )
        {
            // This throws FormatException on non-hex input and OverflowException above 0x7FFFFFFF;
            // "1F" parses to 31.
            return int.Parse( hexa, NumberStyles.HexNumber );
        }

        /// <summary>
        ///   Convert a ByteArray into the String format.
        /// </summary>
        /// <param name = "content">The initial content in a byteArray format.</param>
        /// <returns>
        ///   The conversion to string format.
        /// </returns>
        public static string BytesToString( byte[] content )
        {
            if ( content == null )
            {
                return String.Empty;
            }
            StringBuilder data = new StringBuilder();

            foreach ( byte b in content )
            {
                // Each byte maps to the char with the same code (0..255), so StringToBytes
                // restores the original bytes exactly.
                data.Append( (char)( b & 0xFF ) );
            }
            return data.ToString();
        }

        /// <summary>
        ///   Convert the string into its byte array form.
        /// </summary>
        /// <param name = "content">The initial string to be converted.</param>
        /// <returns>
        ///   The converted array of bytes.
        /// </returns>
        public static byte[] StringToBytes( string content )
        {
            // A null string is not caught here, so it throws when the loop runs.
            if ( content == string.Empty )
            {
                return new byte[0];
            }
            byte[] data = new byte[content.Length];

            int i = 0;
            foreach ( char ch in content )
            {
                // The cast keeps only the low byte, so chars above 0xFF are truncated; for example
                // U+0141 becomes 0x41.
                data[i++] = (byte)ch;
            }
            return data;
        }

        /// <summary>
        ///   Goes to the end of the word starting at the position given by crtIdx parameter.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        /// <returns>
        ///   The current word found at the end of process.
        /// </returns>
        public static string SkipToWordEnd( string text, ref int crtIdx )
        {
            bool prevLetterOrDigit = false;
            StringBuilder word = new StringBuilder();
            while ( crtIdx < text.Length )
            {
                // The stop check runs before the char is appended, so a word such as "Tj" or "<<"
                // ends as soon as it is complete even if more letters follow. A delimiter ends the
                // word only after a letter or digit, so a leading '/' or '(' stays in the word.
                if ( char.IsWhiteSpace( text[crtIdx] ) || ( prevLetterOrDigit && Delimiter( text[crtIdx] ) ) ||
                     IsOperator( word.ToString() ) || word.ToString() == PDFConstants.DictionaryStart
                     || word.ToString() == PDFConstants.DictionaryEnd )
                {
                    break;
                }
                prevLetterOrDigit = char.IsLetterOrDigit( text[crtIdx] );
                word.Append( text[crtIdx] );
                crtIdx++;
            }
            return word.ToString();
        }

        /// <summary>
        ///   Goes to the end of the string starting at the position given by crtIdx parameter.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        public static void SkipToStringEnd( string text, ref int crtIdx )
        {
            // Nesting depth counts up to 255; a deeper run of unbalanced '(' wraps the counter.
            byte parantheseCount = 0;
            while ( crtIdx < text.Length )
            {
                // A backslash skips the next char, so an escaped parenthesis never changes the
                // nesting count.
                if ( text[crtIdx] == '\\' )
                {
                    crtIdx++;
                }
                else if ( text[crtIdx] == '(' )
                {
                    parantheseCount++;
                }
                else if ( text[crtIdx] == ')' )
                {
                    if ( parantheseCount == 0 )
                    {
                        // The loop stops on the closing ')' without consuming it, leaving crtIdx
                        // pointing at it.
                        break;
                    }
                    parantheseCount--;
                }
                crtIdx++;
            }
        }

        /// <summary>
        ///   Goes to the end of the hexa string starting at the position given by crtIdx parameter.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        public static void SkipToHexaStringEnd( string text, ref int crtIdx )
        {
            while ( crtIdx < text.Length )
            {
                // This stops on '>' without consuming it; a '>' directly after a backslash does
                // not end the string.
                if ( text[crtIdx] == '>' && ( crtIdx == 0 || text[crtIdx - 1] != '\\' ) )
                {
                    break;
                }
                crtIdx++;
            }
        }

        /// <summary>
        ///   Goes to the end of an array starting at the position given by crtIdx parameter.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        public static void SkipToArrayEnd( string text, ref int crtIdx )
        {
            while ( crtIdx < text.Length )
            {
                if ( text[crtIdx] == ']' && ( crtIdx == 0 || text[crtIdx - 1] != '\\' ) )
                {
                    break;
                }
                crtIdx++;
            }
        }

        /// <summary>
        ///   Goes the the end of a string or an array.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        /// <param name = "inStringChar">Retrieves index of the in-string character</param>
        public static void SkipToStringStartOrArrayEnd( string text, ref int crtIdx, ref double inStringChar )
        {
            StringBuilder str = new StringBuilder();
            while ( crtIdx < text.Length )
            {
                if ( text[crtIdx] == '(' || text[crtIdx] == '<' || ( text[crtIdx] == ']' &&
                     ( crtIdx == 0 || text[crtIdx - 1] != '\\' ) ) )
                {
                    break;
                }
                str.Append( text[crtIdx] );
                crtIdx++;
            }
            // The text skipped over (for example a TJ kerning number) is parsed as a double;
            // anything unparsable, including whitespace only, yields 0.
            if ( !double.TryParse( str.ToString(), out inStringChar ) )
            {
                inStringChar = 0;
            }
        }

        /// <summary>
        ///   Goes the the end of a string or an array.
        /// </summary>
        /// <param name = "text">The corpus.</param>
        /// <param name = "crtIdx">The starting index.</param>
        public static void SkipToStringStartOrArrayEnd( string text, ref int crtIdx )
        {
            while ( crtIdx < text.Length )
            {
                if ( text[crtIdx] == '(' || text[crtIdx] == '<' || ( text[crtIdx] == ']' &&
                     ( crtIdx == 0 || text[crtIdx - 1] != '\\' ) ) )
                {
                    break;
                }
                crtIdx++;
            }
        }

        /// <summary>
        ///   Parses the Tf operator values.
        /// </summary>
        /// <param name = "value">The value.</param>
        /// <param name = "font">Retrieves the font.</param>
        /// <param name = "size">Retrieves the size.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if parsing succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool ParseTf( string value, ref string font, ref double size )
        {
            if ( string.IsNullOrEmpty( value ) )
            {
                return ( false );
            }
            // This expects exactly "/Name size" with a single space between; runs of spaces give
            // extra empty tokens and fail the parse.
            string[] tokens = value.Trim().Split( ' ' );
            if ( tokens.Length != 2 )
            {
                return ( false );
            }
            // Substring(1) drops the leading '/' of the font name, and the font is set even when
            // the size parse fails afterwards.
            font = tokens[0].Substring( 1 );
            if ( !double.TryParse( tokens[1], out size ) )
            {
                return ( false );
            }
            return ( true );
        }

        /// <summary>
        ///   Parses the Td operator values
        /// </summary>
        /// <param name = "value">The value.</param>
        /// <param name = "td">Retrieves the Td</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool ParseTd( string value, ref double[] td )
        {
            if ( string.IsNullOrEmpty( value ) )
            {
                return ( false );
            }
            // Unlike ParseTf there is no Trim, so surrounding spaces make the token count wrong
            // and fail the parse. td must already hold at least two elements.
            string[] tokens = value.Split( ' ' );
            if ( tokens.Length != 2 )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[0], out td[0] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[1], out td[1] ) )
            {
                return ( false );
            }
            return ( true );
        }

        /// <summary>
        ///   Parses the transformation matrix.
        /// </summary>
        /// <param name = "value">The value.</param>
        /// <param name = "tm">Retrieves the transformation matrix.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if parsing succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool ParseTransformMatrix( string value, ref double[] tm )
        {
            if ( string.IsNullOrEmpty( value ) )
            {
                return ( false );
            }
            // tm must be preallocated with six elements; on failure the earlier elements stay
            // overwritten.
            string[] tokens = value.Split( ' ' );
            if ( tokens.Length != 6 )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[0], out tm[0] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[1], out tm[1] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[2], out tm[2] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[3], out tm[3] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[4], out tm[4] ) )
            {
                return ( false );
            }
            if ( !double.TryParse( tokens[5], out tm[5] ) )
            {
                return ( false );
            }
            return ( true );
        }

        /// <summary>
        ///   Advances the index past any whitespace characters.
        /// </summary>
        /// <param name="text">The corpus.</param>
        /// <param name="crtIdx">The starting index.</param>
        public static void SkipWhitespaces( string text, ref int crtIdx )
        {
            while ( crtIdx < text.Length )
            {
                if ( !char.IsWhiteSpace( text[crtIdx] ) )
                {
                    break;
                }
                crtIdx++;
            }
        }

        /// <summary>
        ///   Determines whether the specified word is an operator.
        /// </summary>
        /// <param name = "word">The word.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check success; otherwise, <value>false</value>.
        /// </returns>
        public static bool IsOperator( string word )
        {
            if ( string.IsNullOrEmpty( word ) )
            {
                return ( false );
            }
            // Only text operators are recognised here: ' and ", T followed by one of j d D f L m
            // *, and ET. TJ is not in this list.
            switch ( word[0] )
            {
                case '\'':
                case '\"':
                    if ( word.Length == 1 )
                    {
                        return ( true );
                    }
                    break;

                case 'T':
                    if ( word.Length == 2 )
                    {
                        switch ( word[1] )
                        {
                            case 'j':
                            case 'd':
                            case 'D':
                            case 'f':
                            case 'L':
                            case 'm':
                            case '*':
                                return ( true );
                        }
                    }
                    break;

                case 'E':
                    if ( word.Length == 2 && word[1] == 'T' )
                    {
                        return ( true );
                    }
                    break;
            }
            return ( false );
        }

        /// <summary>
        ///   Determines whether the specified char is unsupported character.
        /// </summary>
        /// <param name = "ch">The char.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool IsUnsupportedCharacter( char ch )
        {
            // Control chars 0-9, 11, 12 and 14-31 are flagged, so LF (10) and CR (13) are allowed.
            // Tab (9) is flagged.
            if ( ( ch >= (char)0 && ch <= (char)9 ) ||
                 ch == (char)11 ||
                 ( ch >= (char)14 && ch <= (char)31 ) ||
                 ch == FF )
            {
                return ( true );
            }
            return ( false );
        }

        /// <summary>
        ///   Determines whether [is arabic] [the specified ch].
        /// </summary>
        /// <param name = "ch">The ch.</param>
        /// <returns>
        ///   <c>true</c> if [is arabic] [the specified ch]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsArabic( char ch )
        {
            // The Arabic ranges checked are 0600-06FF, 0750-077F, FB50-FDFF and FE70-FEFF.
            if ( ( ( 0x600 > ch || ch > 0x6ff ) && ( 0x750 > ch || ch > 0x77f ) ) &&
                 ( 0xfb50 > ch || ch > 0xfdff ) &&
                 ( 0xfe70 > ch || ch > 0xfeff ) )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///   Determines whether the char is part of the Hebrew standard 
        ///     (0x0590 - 0x05FF) or
        ///     (0xFB1D - 0xFB40)
        /// </summary>
        /// <param name="ch">The char.</param>
        /// <returns>
        ///   <c>true</c> if the char is Hebrew; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsHebrew( char ch )
        {
            return ( ( ch >= 0x590 && ch <= 0x5ff ) || ( ch >= 0xfb1d && ch <= 0xfb40 ) );
        }

        /// <summary>
        ///   Determines whether [is arabic] [the specified unicode].
        /// </summary>
        /// <param name = "text">The unicode.</param>
        /// <returns>
        ///   <c>true</c> if [is arabic] [the specified unicode]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsArabicOrHebrew( string text )
        {
            foreach ( char ch in text )
            {
                // The ch < 0x590 check is a cheap early exit, since every Hebrew and Arabic range
                // lies at or above 0x590.
                if ( ( ch < 0x590 ) || ( !IsHebrew( ch ) && !IsArabic( ch ) ) )
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        ///   Determines whether [is arabic or hebrew] [the specified ch].
        /// </summary>
        /// <param name="ch">The ch.</param>
        /// <returns>
        ///   <c>true</c> if [is arabic or hebrew] [the specified ch]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsArabicOrHebrew( char ch )
        {
            return ( ch >= 0x590 && ( IsHebrew( ch ) || IsArabic( ch ) ) );
        }

        /// <summary>
        ///   Gets a dictionary of hyperlink resource attributes.
        /// </summary>
        /// <param name = "textUri">URI extracted from text</param>
        /// <param name = "hyperlinkResourceType">input the hyperlink type that helps set the target value</param>
        /// <param name = "key">key that identifies the hyperlink resource</param>
        /// <returns>Dictionary with Key,Val,Target mappings for the hyperlink result</returns>
        public static Dictionary<string, string> GetHyperlinkResourceAttributes( string textUri, string hyperlinkResourceType,
                                                                                 StringBuilder key )
        {
            var xmlAttributeNameValue = new Dictionary<string, string>
                                            {
                                                {"key", key.ToString()},
                                                {"val", textUri},
                                                {"target", hyperlinkResourceType},
                                            };
            return xmlAttributeNameValue;
        }

        /// <summary>
        ///   Builds a StringBuilder key that uniquely identifies the hyperlink resources.
        /// </summary>
        /// <param name = "textUri">URI extracted from text </param>
        /// <param name = "hyperlinkResourceType">input the hyperlink type that helps set the target value</param>
        /// <returns>returns StringBuilder</returns>
        public static StringBuilder GetHyperlinkKey(string textUri, string hyperlinkResourceType)
        {
            var key = new StringBuilder();
            key.Append(textUri);
            // '|' separates the two parts, so a URI that itself contains '|' could collide with
            // another URI/type pair.
            key.Append("|");
            key.Append(hyperlinkResourceType);
            return (key);
        }

        /// <summary>
        ///   Reset the content from one string builder
        /// </summary>
        /// <param name = "stringBuilder">the string builder that is to be reset</param>
        internal static void RstStringBuilder(ref StringBuilder stringBuilder)
        {
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Remove(0, stringBuilder.Length);
            }
        }

        /// <summary>
        ///   Determines whether "ch" is an EOF marker.
        /// </summary>
        /// <param name = "ch">The char.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool IsEOF( int ch )
        {
            return ( ch == -1 );
        }

        /// <summary>
        ///   Determines whether "ch" is an EOF marker.
        /// </summary>
        /// <param name = "ch">The char.</param>
        /// <returns>
        ///   <value>true</value>
        ///   if check succeeds; otherwise, <value>false</value>.
        /// </returns>
        public static bool IsEOF( char ch )
        {
            return ( IsEOF( (int)ch ) );
        }

        #endregion

        #region Constants

        public const int LF = 10;
        public const int CR = 13;
        public const int TAB = 9;
        public const int NULL = 0;
        public const int FF = 12;
        public const int Space = 32;

        #endregion

        /// <summary>
        /// Detect encoding by checking a BOM in the data.
        /// </summary>
        public static string ReadText(byte[] inBytes)
        {
            // The first encoding in the framework's list whose preamble fully matches wins. With
            // no match, the bytes map one to one to chars through BytesToString.
            foreach (var info in Encoding.GetEncodings())
            {
                var encoding = info.GetEncoding();
                var preamble = encoding.GetPreamble();
                if (preamble != null && preamble.Length > 0 && inBytes.Length >= preamble.Length)
                {
                    var preambleMatch = false;
                    // The match flag is reset to false on the first differing byte, so only a
                    // full-length match counts.
                    for (int i = 0; i < preamble.Length; i++)
                    {
                        if(inBytes[i] != preamble[i])
                        {
                            preambleMatch = false;
                            break;
                        }
                        preambleMatch = true;
                    }

                    if (preambleMatch)
                    {
                        return encoding.GetString(inBytes);
                    }
                }
            }

            return BytesToString(inBytes);
        }
    }
}
