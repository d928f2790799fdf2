/*
 * Parses an RTF byte stream into an RTFDocument made of paragraphs, pictures, shapes, bookmarks
 * and tables. ReadDocument walks the stream one byte at a time. It clones an RTFReaderState on
 * each '{' and restores the saved one on each '}'. It hands control words either to small Parse
 * helpers that change m_currentState, or to sub-readers (ReadImage, ReadShape, ReadTextFromShape,
 * ReadComment) that consume a whole group and leave the stream on its closing brace for the main
 * loop. Tables are built through eight parallel stacks and lists, one entry per open nesting
 * level, which are pushed and popped together. Text runs resolve colour indices against
 * m_colorTable and font ids against m_fontTable, so the colortbl and fonttbl groups must be read
 * before the text that uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using RallaRen.Objects;
using RallaRen.DocumentConversion;


namespace RallaRen
{
    /// <summary>
    /// All parse state lives in instance fields that are never reset. A second ReadDocument call on
    /// the same instance would keep adding to the same document, tables and font and colour lists.
    /// </summary>
    internal class RTFReader
    {
        #region Class Members
        /// <summary>
        /// The result of ReadDocument. Objects are added as they are parsed, and any tables still
        /// open are only appended when ReadDocument returns.
        /// </summary>
        internal RTFDocument Document
        {
            get { return m_document; }
        }
        /// <summary>
        /// Every object the reader produces at top level is added here, either through AddObject or
        /// at the end of ReadDocument.
        /// </summary>
        private RTFDocument m_document = new RTFDocument ();
        /// <summary>
        /// The readers seek backwards relative to the current position and read Position and
        /// Length, so this stream must support seeking.
        /// </summary>
        private Stream m_stm;
        /// <summary>
        /// Font entries from the fonttbl group, stored in file order by ParseFonttbl. RtfUtil looks
        /// them up by FontId for font names and charsets.
        /// </summary>
        private List<string> m_fontTable = new List<string> ();
        /// <summary>
        /// Parsed colortbl entries. The empty leading entry is not stored, so RTF colour index N is
        /// read as m_colorTable[N - 1] by the text, highlight, paragraph fill, cell fill and border
        /// colour words.
        /// </summary>
        private List<Color> m_colorTable;
        /// <summary>
        /// The state for the innermost open group. A '{' replaces it with a clone, and a '}'
        /// restores the state that was pushed on m_stateStack.
        /// </summary>
        private RTFReaderState m_currentState;
        /// <summary>
        /// Holds one saved state per open group. The '}' branch pops it only while the brace depth
        /// stays above zero.
        /// </summary>
        private Stack<RTFReaderState> m_stateStack = new Stack<RTFReaderState> ();
        /// <summary>
        /// The state that was current when the innermost group opened. ProcessLinkData writes the
        /// hyperlink target here, so the target outlives the field instruction group and is cloned
        /// into the result group that follows.
        /// </summary>
        private RTFReaderState m_parentState;
        /// <summary>
        /// The side (top, bottom, left or right) that the next brdrw, brdrnone and brdrcf words
        /// apply to while cell border collection is active.
        /// </summary>
        private string m_cellBorderType = "";
        /// <summary>
        /// True from a \clvertal word until the next \cellx or \trbrdr side word. While it is set,
        /// cell fill and border words add to the last entry of m_cellAttributesOfCurrentRow.
        /// </summary>
        private bool m_cellBorderIsActive;
        /// <summary>
        /// One attribute set per cell definition of the row being defined, added at each \clvertal
        /// word. GetCellAttributes reads it by closed-cell index, and \row clears it.
        /// </summary>
        private List<BaseObj> m_cellAttributesOfCurrentRow;
        /// <summary>
        /// The attributes last handed out for an unmerged cell. A horizontally merged cell gets a
        /// clone of this set.
        /// </summary>
        private BaseObj m_lastLeftCellAttributes;
        /// <summary>
        /// m_tables through m_cellxsWidth hold one entry per open table level: the table, its
        /// current row and cell, the indices of vertically merged cells, and the clwWidth widths
        /// and cellx right edges of the row being defined. Entries are pushed and popped as a
        /// group, so every level has a value in each stack.
        /// </summary>
        private Stack<RTFTable> m_tables = new Stack<RTFTable>();
        private Stack<RTFTableRow> m_rows = new Stack<RTFTableRow>();
        private Stack<RTFTableCell> m_cells = new Stack<RTFTableCell>();
        private Stack<ArrayList> m_veMergedCells = new Stack<ArrayList>();
        private Stack<ArrayList> m_cellsWidth = new Stack<ArrayList>();
        private Stack<ArrayList> m_cellxsWidth = new Stack<ArrayList>();
        /// <summary>
        /// m_cellNo counts cells closed by \cell in the current row, while m_cellsNumber counts
        /// \cellx definitions. Only the last element of each list, the innermost level, is read or
        /// changed.
        /// </summary>
        private List<int> m_cellNo = new List<int>();
        private List<int> m_cellsNumber = new List<int>();

        #endregion

        #region Constructors

        /// <summary>
        /// Parsing starts at the stream's current position, and nothing is read until ReadDocument
        /// is called.
        /// </summary>
        public RTFReader (Stream stm)
        {
            m_stm = stm;
            m_colorTable = new List<Color> ();
            m_cellAttributesOfCurrentRow = new List<BaseObj>( );
            m_parentState = new RTFReaderState ();
            m_currentState = new RTFReaderState ();
        }

        #endregion

        #region Methods

        #region Read 
        /// <summary>
        /// Decodes the byte written after a \' escape. The encoding comes from the current font's
        /// charset: charsets 0 and 1 use the document code page set by \ansicpg, or UTF-8 when that
        /// is not positive, and other charsets map through GetCodePageFromCharSet.
        /// </summary>
        private string ReadHexString()
        {
            Encoding _stringEncoding = Encoding.UTF8;

            // The charset is taken from the font selected in m_currentState, so a \fN word must
            // come before the escape for it to apply.
            int charSet = RtfUtil.GetCharSetFromFont (m_currentState.FontId, m_fontTable);
            if ( charSet == 1 || charSet == 0 )
            {
                if ( m_document.CodePage > 0 )
                {
                    _stringEncoding = Encoding.GetEncoding (m_document.CodePage);
                }
            }
            else
            {
                _stringEncoding = Encoding.GetEncoding (GetCodePageFromCharSet (charSet));
            }

            // A multi-byte encoding keeps reading while the next bytes form another \' escape. For
            // example, \'82\'a0 under charset 128 is collected into two bytes and decoded
            // together. A single-byte encoding decodes each escape on its own.
            bool multipleChars = !_stringEncoding.IsSingleByte;
            byte b = 0;
            MemoryStream buffer = new MemoryStream (4);

            do
            {
                char ch;
                string hex = null;
                // Reads exactly two bytes and keeps only the hex digits among them.
                for ( int i = 0; i < 2; i++ )
                {
                    ch = (char) m_stm.ReadByte ();
                    if ( ( ch >= '0' && ch <= '9' ) ||
                         ( ch >= 'a' && ch <= 'f' ) ||
                         ( ch >= 'A' && ch <= 'F' ) )
                    {
                        hex += ch;
                    }
                }

                b = byte.Parse (hex, System.Globalization.NumberStyles.HexNumber);
                buffer.WriteByte (b);

                // Peeks past the escape. A following backslash and quote continue a multi-byte
                // sequence, and anything else ends it.
                long pos = m_stm.Position;
                ch = (char) m_stm.ReadByte ();
                if ( ch == '\\' )
                {
                    ch = (char) m_stm.ReadByte ();
                    if ( ch != '\'' )
                    {
                        multipleChars = false;
                    }
                }
                else
                {
                    multipleChars = false;
                }
                // When the sequence ends, both peeked bytes are put back so the caller reads them
                // as ordinary input.
                if ( !multipleChars )
                {
                    m_stm.Seek (pos, SeekOrigin.Begin);
                }
            }
            while ( multipleChars );

            return _stringEncoding.GetString (buffer.ToArray ());
        }

        /// <summary>
        /// Maps a Windows charset number from the font table to a code page for ReadHexString. Any
        /// charset not listed falls back to the document code page.
        /// </summary>
        private int GetCodePageFromCharSet(int charSet)
        {
            switch ( charSet )
            {
                case 128: return 932; //SHIFTJIS_CHARSET
                case 161: return 1253; //GREEK_CHARSET
                case 162: return 1254; //TURKISH_CHARSET
                case 177: return 1255; //HEBREW_CHARSET
                case 178: return 1256; //ARABIC_CHARSET 
                case 186: return 1257; //BATTIC_CHARSET 
                case 163: return 1258; //VIETNAMESE_CHARSET
                case 222: return 874; //THAI_CHARSET
                case 204: return 1251; //RUSSIAN_CHARSET
                case 238: return 1250; //EASTEUROPE_CHARSET
                case 134: return 936; //GB2312_CHARSET
                case 136: return 950; //CHINESEBIG5_CHARSET
                case 129: return 949; //HANGUL_CHARSET
                default: return m_document.CodePage;
            }
        }

        /// <summary>
        /// Reads a picture group into an RTFImage. The caller leaves the stream on the \pict word
        /// or just before the group that holds it. The RTFImage is created only when \pict is read,
        /// so crop, scale, size and \bin words are applied to it afterwards. The loop counts nested
        /// braces and stops at the '}' that closes the enclosing group.
        /// </summary>
        private RTFImage ReadImage()
        {
            int b = m_stm.ReadByte();

            string ctlWord = null;
            RTFImage result = null;
            int subGroupCount = 0;
            // If the first byte is already '}', the group is empty, so the count starts at -1 and
            // the loop ends on that brace.
            if (b == '}')
                subGroupCount--;
            m_stm.Seek(-1, SeekOrigin.Current);
            while (b != '}' || subGroupCount > -1)
            {
                b = m_stm.ReadByte();
                if (b == -1)
                    break;
                // Whitespace between words and inside hex data is dropped before the byte is
                // classified.
                while (Char.IsWhiteSpace((char)b))
                    b = m_stm.ReadByte();
                if (b == '{')
                    subGroupCount++;
                else if (b == '}')
                    subGroupCount--;
                else if (b == '\\')
                {
                    // RtfUtil.ReadControlWord returns the word together with its numeric
                    // parameter, so each branch below cuts the number off the end of the word.
                    ctlWord = RtfUtil.ReadControlWord (m_stm);
                    // Optional \* destinations inside the picture are skipped whole by
                    // ReadComment.
                    if ( ctlWord.Equals ("*") )
                    {
                        ReadComment ();
                    }
                    else if ( ctlWord.Contains ("piccropl") )
                    {
                        // Each crop and scale word carries its number right after the name, so
                        // piccropl120 stores 120. The words are tested with Contains in this
                        // order, and the first match wins.
                        result.piccropl = Int32.Parse (ctlWord.Substring ("piccropl".Length, ctlWord.Length - "piccropl".Length));
                    }
                    else if ( ctlWord.Contains ("piccropr") )
                    {
                        result.piccropr = Int32.Parse (ctlWord.Substring ("piccropr".Length, ctlWord.Length - "piccropr".Length));
                    }
                    else if ( ctlWord.Contains ("piccropt") )
                    {
                        result.piccropt = Int32.Parse (ctlWord.Substring ("piccropt".Length, ctlWord.Length - "piccropt".Length));
                    }
                    else if ( ctlWord.Contains ("piccropb") )
                    {
                        result.piccropb = Int32.Parse (ctlWord.Substring ("piccropb".Length, ctlWord.Length - "piccropb".Length));
                    }
                    else if ( ctlWord.Contains ("picscalex") )
                    {
                        result.ScaleX = Int32.Parse (ctlWord.Substring ("picscalex".Length, ctlWord.Length - "picscalex".Length));
                    }
                    else if ( ctlWord.Contains ("picscaley") )
                    {
                        result.ScaleY = Int32.Parse (ctlWord.Substring ("picscaley".Length, ctlWord.Length - "picscaley".Length));
                    }
                    else if ( ctlWord.Contains ("picw") && Char.IsDigit (ctlWord[ 4 ]) )
                    {
                        // picw and pich also need a digit at index 4. This keeps longer words such
                        // as picwgoal and pichgoal out of the width and height branches.
                        result.Width = Int32.Parse (ctlWord.Substring (4, ctlWord.Length - 4));
                    }
                    else if ( ctlWord.Contains ("pich") && Char.IsDigit (ctlWord[ 4 ]) )
                    {
                        result.Height = Int32.Parse (ctlWord.Substring (4, ctlWord.Length - 4));
                    }
                    else if ( ctlWord.StartsWith ("bin") )
                    {
                        // \binN announces N raw bytes of picture data. Those bytes are then read
                        // as binary instead of hex text.
                        result.IsBinaryImage = true;
                        result.BinaryLength = Int32.Parse (ctlWord.Substring (3, ctlWord.Length - 3));
                    }
                    else if ( ctlWord.Equals ("pict") )
                    {
                        // \pict creates the image. Everything above that sets a field needs this
                        // to have happened first.
                        result = new RTFImage ();
                    }
                    
                }
                else
                {
                    // Any other byte starts the picture data. It is put back and read either as
                    // BinaryLength raw bytes or as text through RtfUtil.ReadDataAsText.
                    m_stm.Seek (-1, SeekOrigin.Current);
                    String data = "";
                    if ( result.IsBinaryImage )
                    {
                        result.SetImageData (ReadBinaryImageData (result.BinaryLength));
                    }
                    else
                    {
                        data = RtfUtil.ReadDataAsText (m_stm);
                        result.SetImageData (data);
                    }

                }
            }
            // A picture inside a hyperlink field takes the link that is currently active in the
            // state.
            if ( !string.IsNullOrEmpty (m_currentState.CurrentLink) )
            {
                AddLink (result);
            }

            // Steps back onto the closing brace so that ReadDocument's '}' branch pops the group
            // state and keeps its depth count right.
            m_stm.Seek (-1, SeekOrigin.Current);
			return result;
        }

        /// <summary>
        /// Builds a link key from the current link. A valid URL becomes "url|external", a valid
        /// e-mail address becomes "mailto:address|external", and anything else is treated as a
        /// bookmark name and becomes "name|internal". The same key is recorded in the document's
        /// LinkKeys and set on the image.
        /// </summary>
        private void AddLink(RTFImage img )
        {
            
            StringBuilder builder = new StringBuilder ();
            if ( RegexUtils.IsValidUrl (m_currentState.CurrentLink) )
            {
                builder.Append (m_currentState.CurrentLink);
                builder.Append ("|external");
            }
            else if ( RegexUtils.IsValidEmail (m_currentState.CurrentLink) )
            {
                if ( !builder.ToString ().StartsWith ("mailto:") )
                {
                    builder.Append ("mailto:");
                    builder.Append (m_currentState.CurrentLink);
                }
                builder.Append ("|external");
            }
            else
            {
                builder.Append (m_currentState.CurrentLink);
                builder.Append ("|internal"); 
            }
            if ( !string.IsNullOrEmpty (builder.ToString ()) )
            {
                m_document.LinkKeys.Add (builder.ToString ());
                img.Link = builder.ToString();
            }
        }

        /// <summary>
        /// Copies up to length raw bytes, limited to what is left in the stream. For example,
        /// \bin500 with 200 bytes left reads 200. A length that is not positive, an exhausted
        /// stream, or a Read that returns nothing gives an empty array.
        /// </summary>
        private byte[] ReadBinaryImageData (int length)
        {
            long remaining = m_stm.Length - m_stm.Position;
            if ( length <= 0 || remaining <= 0 )
            {
                return new byte[ 0 ];
            }
            if ( length > remaining )
            {
                length = (int) remaining;
            }
            byte[] result = new byte[ length ];
            if ((m_stm.Read (result, 0, length ) <= 0))
            {
                return new byte[ 0 ];
            }
            return result;
        }

        /// <summary>
        /// Parses a \shp group into an RTFShape. Position words become attributes, each \sp pair
        /// becomes a lower-cased name and value, the first \pict becomes the content, and \shptxt
        /// text becomes a ParagraphObj when no picture came first. The stream is left on the
        /// closing brace. Any exception is logged and gives null, which ParseShp skips.
        /// </summary>
        private RTFShape ReadShape(List<string> fontResources)
        {
            try
            {
                RTFShape resultShape = new RTFShape();

                int b = m_stm.ReadByte();

                string ctlWord = null;
                RTFImage result = null;
                bool pictFound = false;
                int subGroupCount = 0;
                // As in ReadImage, a group that starts on '}' ends at once, and the peeked byte is
                // put back.
                if ( b == '}' )
                    subGroupCount--;
                m_stm.Seek( -1, SeekOrigin.Current );
                while ( b != '}' || subGroupCount > -1 )
                {
                    b = m_stm.ReadByte();
                    if ( b == -1)
                        break;
                    while ( Char.IsWhiteSpace( (char) b ) )
                        b = m_stm.ReadByte();
                    if ( b == '{' )
                        subGroupCount++;
                    else if ( b == '}' )
                        subGroupCount--;
                    else if ( b == '\\' )
                    {
                        ctlWord = RtfUtil.ReadControlWord( m_stm );
                        // \*\shpinst is entered rather than skipped, so its \sp properties and
                        // picture are parsed by this loop. Any other \* destination is read from
                        // the saved position and discarded by ReadComment.
                        if (ctlWord.Equals( "*" ) )
                        {
                            long pos = m_stm.Position;
                            m_stm.ReadByte();
                            string nextCtrlWord = "shpinst";
                            StringBuilder nextControlWord = new StringBuilder();
                            b = m_stm.ReadByte();
                            while ( Char.IsLetter((char)b) )
                            {
                                nextControlWord.Append( (char)b );
                                b = m_stm.ReadByte();
                            }
                            // The letter scan stops on the byte after the word, so stepping back
                            // one byte resumes parsing inside the shpinst group.
                            if ( nextControlWord.ToString() == nextCtrlWord )
                            {
                                m_stm.Seek( -1, SeekOrigin.Current );
                                continue;
                            }
                            else
                            {
                                m_stm.Seek( pos, SeekOrigin.Begin );
                                ReadComment();
                            }
                            
                        }
                        // Position words carry their number after the name, so shpleft1440 stores
                        // "1440" under shpleft. The anchor words below only record "1" to show
                        // they were present.
                        if ( ctlWord.Contains( "shpleft" ) )
                        {
                            string shpvalue = ctlWord.Substring( "shpleft".Length, ctlWord.Length - "shpleft".Length );
                            resultShape.AddAttribute( "shpleft", shpvalue );
                        }
                        else if ( ctlWord.Contains( "shpright" ) )
                        {
                            string shpvalue = ctlWord.Substring( "shpright".Length, ctlWord.Length - "shpright".Length );
                            resultShape.AddAttribute( "shpright", shpvalue );
                        }
                        else if ( ctlWord.Contains( "shptop" ) )
                        {
                            string shpvalue = ctlWord.Substring( "shptop".Length, ctlWord.Length - "shptop".Length );
                            resultShape.AddAttribute( "shptop", shpvalue );
                        }
                        else if ( ctlWord.Contains( "shpbottom" ) )
                        {
                            string shpvalue = ctlWord.Substring( "shpbottom".Length, ctlWord.Length - "shpbottom".Length );
                            resultShape.AddAttribute( "shpbottom", shpvalue );
                        }
                        else if ( ctlWord.Contains( "shpz" ) )
                        {
                            string shpvalue = ctlWord.Substring( "shpz".Length, ctlWord.Length - "shpz".Length );
                            resultShape.AddAttribute( "shpz", shpvalue );
                        }
                        else if ( ctlWord.Contains( "shpbxignore" ) )
                        {
                            resultShape.AddAttribute( "shpbxignore", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbyignore" ) )
                        {
                            resultShape.AddAttribute( "shpbyignore", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbxpage" ) )
                        {
                            resultShape.AddAttribute( "shpbxpage", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbxmargin" ) )
                        {
                            resultShape.AddAttribute( "shpbxmargin", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbxcolumn" ) )
                        {
                            resultShape.AddAttribute( "shpbxcolumn", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbypage" ) )
                        {
                            resultShape.AddAttribute( "shpbypage", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbymargin" ) )
                        {
                            resultShape.AddAttribute( "shpbymargin", "1" );
                        }
                        else if ( ctlWord.Contains( "shpbypara" ) )
                        {
                            resultShape.AddAttribute( "shpbypara", "1" );
                        }
                        else if ( ctlWord == "sp" )
                        {
                            // \sp holds an {\sn name}{\sv value} pair. This inner loop reads until
                            // the \sp group itself closes, which is when counter drops below 0.
                            int counter = 0;
                            string propName = "";
                            string propValue = "";
                            while ( counter > -1 )
                            {
                                b = m_stm.ReadByte();
                                if ( b == -1 )
                                    break;
                                if ( (UInt16) b == '{')
                                    counter++;
                                else if ( (UInt16)b == '}')
                                    counter--;
                                else if ( (UInt16)b == '\\')
                                {
                                    ctlWord = RtfUtil.ReadControlWord( m_stm );
                                    if ( ctlWord == "sn" )
                                    {
                                        // ReadComment returns the raw rest of the \sn group as the
                                        // property name, which is trimmed before use.
                                        propName = ReadComment();
                                        if ( !propName.Contains("pib") )
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // A property whose name contains pib holds a picture.
                                            // The loop stops here and skips two bytes, leaving the
                                            // \sv group to the outer loop, which reads a \pict
                                            // found there as the shape picture.
                                            m_stm.Seek(2, SeekOrigin.Current );
                                            break;
                                        }
                                        
                                    }
                                    else if ( ctlWord == "sv" )
                                    {
                                        // The raw value text is stored as read. fillBackColor and
                                        // pihlShape are converted, and every other name is
                                        // lower-cased along with its lower-cased, trimmed value.
                                        propValue = ReadComment();
                                        propName = propName.Trim();
                                        // A name seen twice makes Dictionary.Add throw. The
                                        // exception is caught and logged, so the first value is
                                        // kept.
                                        if ( !(propName.Contains("pib") && resultShape.Attributes.ContainsKey( propName.ToLower() ) ) )
                                        {
                                            try
                                            {
                                                switch ( propName )
                                                {
                                                    case "fillBackColor":
                                                        ReadShapeBackgroundColor( resultShape, propName, propValue );
                                                        break;

                                                    case "pihlShape":
                                                        ReadLinkOnShapeData(resultShape, propValue, propName);
                                                        break;

                                                    default:
                                                        resultShape.Attributes.Add(propName.ToLower(), propValue.ToLower().Trim());
                                                        break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                Logger.Debug("Duplicate shape property");
                                            }
                                        }
                                    }
                                }
                            }
                            // Puts back the '}' that ended the \sp group. The outer loop then
                            // counts it against the '{' it counted before \sp, which keeps its
                            // depth balanced.
                            m_stm.Seek( -1, SeekOrigin.Current );
                        }
                        else
                        {
                            if ( ctlWord.Equals( "pict" ) )
                            {
                                // Only the first \pict becomes the shape content, and later ones
                                // are discarded with ReadComment.
                                if ( !pictFound )
                                {
                                    pictFound = true;
                                    // The -5 seek returns to the backslash of \pict, so ReadImage
                                    // reads the word itself and creates its RTFImage.
                                    m_stm.Seek( -5, SeekOrigin.Current );
                                    result = ReadImage();
                                    resultShape.content = result;
                                }
                                else
                                {
                                    ReadComment();
                                }
                            }
                            if ( ctlWord.Equals( "shptxt" ) && !pictFound )
                            {
                                // The -7 seek returns to the backslash of \shptxt, and
                                // ReadTextFromShape then reads the text of that group.
                                m_stm.Seek( -7, SeekOrigin.Current );
                                ParagraphObj resultText = ReadTextFromShape( fontResources );
                                resultShape.content = resultText;
                            }
                        }
                    }
                    
                }
                m_stm.Seek( -1, SeekOrigin.Current );
                // ApplyProperties runs only after every \sp attribute has been collected.
                resultShape.ApplyProperties();
                return resultShape;
            }
            catch (Exception)
            {
                // Any failure inside the shape, including a malformed number, drops the whole
                // shape rather than the document.
                Logger.Debug("Error parsing rtf shape");
                return null;
            }
        }

        /// <summary>
        /// Uses the \sv number of fillBackColor directly as a zero-based index into m_colorTable,
        /// so 0 is the first stored colour. A value that is not a number or is out of range sets
        /// neither the background nor the attribute.
        /// </summary>
        private void ReadShapeBackgroundColor(RTFShape resultShape, string property, string value)
        {
            int fillColorIndex = -1;
            if ( int.TryParse (value, out fillColorIndex) && fillColorIndex > -1 && fillColorIndex < m_colorTable.Count )
            {
                resultShape.BackgroundColor = m_colorTable[fillColorIndex];
                resultShape.Attributes.Add (property.ToLower(), value.ToLower().Trim());
            }

        }

        /// <summary>
        /// Pulls the target out of a pihlShape value. The target is the text starting one character
        /// after \hlsrc and running up to the next '}', so "\hlsrc target}" gives "target".
        /// RtfUtil.ComposeLinkCandidate turns it into a key, and a non-empty key goes into LinkKeys
        /// and under the pihlshape attribute.
        /// </summary>
        private void ReadLinkOnShapeData (RTFShape resultShape, string value, string property)
        {
            int error = value.IndexOf( "\\hlsrc" );
            if (error > -1 )
            {
                error += "\\hlsrc".Length + 1;
                int endLinkValue = value.IndexOf('}', error);
                if (endLinkValue > error)
                {
                    value = value.Substring(error, endLinkValue - error);
                    string linkCandidate = RtfUtil.ComposeLinkCandidate(value);
                    if (!string.IsNullOrEmpty(linkCandidate))
                    {
                        m_document.LinkKeys.Add(linkCandidate);
                        resultShape.Attributes.Add(property.ToLower(),linkCandidate);
                    }

                }
            }

        }

        /// <summary>
        /// Reads the text group of a shape into one ParagraphObj using a private state, so
        /// formatting inside the shape never touches m_currentState. \par adds a newline run
        /// instead of starting a new paragraph. Paragraph attributes come from the state as it
        /// stands when the group closes.
        /// </summary>
        public ParagraphObj ReadTextFromShape(List<string> fontResources)
        {
            int c = m_stm.ReadByte();
            bool skipControl = false;

            string ctlWord = null;
            // This local state is not cloned per group. A '}' only clears the bold, underline,
            // strike and italic flags, and all other settings carry on until \pard.
            RTFReaderState state = new RTFReaderState();
            ParagraphObj resultText = new ParagraphObj();
            int subGroupCount = 0;
            if ( c == '}' )
                subGroupCount--;
            m_stm.Seek( -1, SeekOrigin.Current );
            while ( c != '}' || subGroupCount > -1 )
            {
                c = m_stm.ReadByte();
                if ( c == -1 )
                    break;
                // Drops one whitespace byte after a token. skipControl then stops further dropping
                // until a brace, control word or text run resets it, so a second space is kept as
                // text.
                while ( Char.IsWhiteSpace( (char) c ) && !skipControl )
                {
                    c = m_stm.ReadByte();
                    skipControl = true;
                }
                if ( c == '{' )
                {
                    subGroupCount++;
                    skipControl = false;
                }
                else if ( c == '}' )
                {
                    state.BoldIsActive = false;
                    state.UnderlineIsActive = false;
                    state.StrikeIsActive = false;
                    state.ItalicIsActive = false;
                    subGroupCount--;
                    skipControl = false;
                }
                else if ( c == '\\' )
                {
                    skipControl = false;
                    ctlWord = RtfUtil.ReadControlWord( m_stm );
                    if ( ctlWord.Equals( "*" ) )
                    {
                        ReadComment();
                    }
                    else if ( ctlWord.Equals( "pard" ) )
                    {
                        // \pard resets every paragraph and character setting in the local state.
                        state.ResetValues();
                    }
                    else if ( ctlWord.Equals( "par" ) )
                    {
                        // Inside a shape, a paragraph break is kept as a newline run in the single
                        // paragraph.
                        resultText.TextList.Add( new TextObj( "\n" ) );
                    }
                    if ( ctlWord.Equals( "rtlpar" ) )
                    {
                        state.ParaRightToLeft = true;
                    }
                    else if ( ctlWord.Equals( "ql" ) )
                    {
                        state.ParaHorizontalAlignment = "left";
                    }
                    else if ( ctlWord.Equals( "qc" ) )
                    {
                        state.ParaHorizontalAlignment = "center";
                    }
                    else if ( ctlWord.Equals( "qr" ) )
                    {
                        state.ParaHorizontalAlignment = "right";
                    }
                    else if ( ctlWord.Equals( "qj" ) )
                    {
                        state.ParaHorizontalAlignment = "justified";
                    }
                    else if ( ctlWord.Equals( "b" ) )
                    {
                        state.BoldIsActive = true;
                    }
                    else if ( ctlWord.Equals( "b0" ) )
                    {
                        state.BoldIsActive = false;
                    }
                    else if ( ctlWord.Equals( "i" ) )
                    {
                        state.ItalicIsActive = true;
                    }
                    else if ( ctlWord.Equals( "i0" ) )
                    {
                        state.ItalicIsActive = false;
                    }
                    else if ( ctlWord.Equals( "u" ) )
                    {
                        state.UnderlineIsActive = true;
                    }
                    else if ( ctlWord.Equals( "strike" ) )
                    {
                        state.StrikeIsActive = true;
                    }
                    else if ( ctlWord.Equals( "ulnone" ) )
                    {
                        state.UnderlineIsActive = false;
                    }
                    else if ( ctlWord.Equals( "fonttbl" ) )
                    {
                        state.UnderlineIsActive = false;
                    }
                    else if ( ctlWord.StartsWith( "'" ) )
                    {
                        // A \'hh escape is decoded one byte at a time with
                        // GlobalConstants.DefaultEncoding, whatever the font charset. Malformed
                        // hex is ignored silently.
                        string tempSpecChar = "";
                        byte[] tempbuf = new byte[ 1 ];
                        tempSpecChar += (char) m_stm.ReadByte();
                        tempSpecChar += (char) m_stm.ReadByte();

                        try
                        {
                            int tiC = Convert.ToInt32( tempSpecChar, 16 );
                            tempbuf[ 0 ] = (byte) tiC;
                            TextObj to = new TextObj( GlobalConstants.DefaultEncoding.GetString( tempbuf ) );
                            to.Attributes = GetTextAttributes( state, fontResources );
                            resultText.TextList.Add( to );
                        }
                        catch
                        {

                        }
                        // An escaped character uses the text colour only once, after which the
                        // colour goes back to the default.
                        state.ColorFont = 0;
                    }
                    else
                    {
                        int fontId;
                        // The int.TryParse guard lets fi, fs and other words starting with f reach
                        // their own branches. For example, fs24 fails to parse "s24" and falls
                        // through to the fs branch.
                        if ( ctlWord.StartsWith("f") && int.TryParse( ctlWord.Substring("f".Length), out fontId) )
                        {
                            state.FontId = fontId;
                        }
                        else if ( ctlWord.StartsWith( "pntext" ) )
                        {
                            state.ParaIsBulletedOrNumberred = true;
                        }
                        else if ( ctlWord.StartsWith( "sa" ) )
                        {
                            float spacingAfter;
                            // Only the first \sa or \sb of the shape text is kept, divided by 15,
                            // so \sa300 is stored as "20".
                            if ( float.TryParse( ctlWord.Substring( "sa".Length ), out spacingAfter ) && !resultText.Attributes.ContainsKey( "spacing-after" ) )
                            {
                                resultText.Attributes.Add( "spacing-after", ( spacingAfter / 15 ).ToString() );
                            }
                        }
                        else if ( ctlWord.StartsWith( "sb" ) )
                        {
                            float spacingBefore;
                            if ( float.TryParse( ctlWord.Substring( "sb".Length ), out spacingBefore ) && !resultText.Attributes.ContainsKey( "spacing-before" ) )
                            {
                                resultText.Attributes.Add( "spacing-before", ( spacingBefore / 15 ).ToString() );
                            }
                        }
                        else if ( ctlWord.StartsWith( "slmult" ) )
                        {
                            int paraLnRle;
                            if ( int.TryParse( ctlWord.Substring( "slmult".Length ), out paraLnRle ) )
                            {
                                // Only \slmult0 changes the rule, setting it to atLeast. \slmult1
                                // leaves it as it was.
                                if ( paraLnRle == 0 )
                                {
                                    state.ParaLineSpacingRule = "atLeast";
                                }
                            }
                        }
                        else if ( ctlWord.StartsWith( "fi" ) )
                        {
                            int firstIndent;
                            if ( int.TryParse( ctlWord.Substring( "fi".Length ), out firstIndent ) )
                            {
                                state.FirstLineIndent = firstIndent;
                            }
                        }
                        else if ( ctlWord.StartsWith( "li" ) )
                        {
                            int leftIndent;
                            if ( int.TryParse( ctlWord.Substring( "li".Length ), out leftIndent ) )
                            {
                                state.LeftIndent = leftIndent;
                            }
                        }
                        else if ( ctlWord.StartsWith( "ri" ) )
                        {
                            int rightIndent;
                            if ( int.TryParse( ctlWord.Substring( "ri".Length ), out rightIndent ) )
                            {
                                state.RightIndent = rightIndent;
                            }
                        }
                        else if ( ctlWord.StartsWith( "cf" ) )
                        {
                            int colorFont;
                            if ( int.TryParse( ctlWord.Substring( "cf".Length ), out colorFont ) )
                            {
                                state.ColorFont = colorFont;
                            }
                        }
                        else if ( ctlWord.StartsWith( "highlight" ) )
                        {
                            int highlight;
                            if ( int.TryParse( ctlWord.Substring( "highlight".Length ), out highlight ) )
                            {
                                state.HighlightFont = highlight;
                            }
                        }
                        else if ( ctlWord.StartsWith( "fs" ) )
                        {
                            float fontSize;
                            if ( float.TryParse( ctlWord.Substring( "fs".Length ), out fontSize ) )
                            {
                                state.FontSize = fontSize;
                            }
                        }
                    }

                }
                else
                {
                    // Each text run takes the attributes in force and then clears colour, bold,
                    // italic, underline and strike. Character formatting in shape text therefore
                    // lasts for one run only.
                    skipControl = false;
                    m_stm.Seek( -1, SeekOrigin.Current );
                    TextObj to = new TextObj( RtfUtil.ReadDataAsText( m_stm ) );
                    to.Attributes = GetTextAttributes( state, fontResources );
                    resultText.TextList.Add( to );
                    state.ColorFont = 0;
                    state.BoldIsActive = false;
                    state.ItalicIsActive = false;
                    state.UnderlineIsActive = false;
                    state.StrikeIsActive = false;
                }
            }
            // Leaves the closing brace for ReadShape, which counts it to end the shape's text
            // group.
            m_stm.Seek( -1, SeekOrigin.Current );
            // The paragraph attributes reflect the last alignment, indent and spacing rule seen
            // anywhere in the shape text.
            resultText.Attributes = GetParagraphAttributes( state );

            return resultText;
        }

        /// <summary>
        /// The main loop reads the whole document group into m_document. arbitraryControlCounter is
        /// the brace depth: it starts at 1 for the opening '{', and the loop ends when the document
        /// group closes, at the end of the stream, or when a pass does not move the position. Most
        /// control-word branches end with continue. Words that fall through every branch reach
        /// SpecialCharacter, and any other byte starts a text run at the bottom of the loop.
        /// </summary>
        public void ReadDocument(List<string> fontResources)
        {
            Logger.Debug("Reading RTF document");
            ParagraphObj currentParagraphObj = new ParagraphObj();
            string ctlWord = null;
            string buffer = "";
            string comment = null;
            // nestTable is true while any table frame is open. While it is set, \par and \sectd
            // send the paragraph into the current cell, and \cell and \row take effect.
            bool nestTable = false;
            // ParseCell sets inheritedProps when the row had no width or edge definitions. The
            // next \row then copies them from the previous row.
            bool inheritedProps = false;
            // skipText is set by \htmlrtf and cleared by \htmlrtf0 and by most formatting words.
            // While it is set, text runs and escapes are dropped.
            bool skipText = false;
            // skipGroup and skipCount skip the text of \info and \stylesheet groups. skipCount is
            // the depth inside that group, and the skip ends once it drops below zero.
            bool skipGroup = false;
            int skipCount = 0;
            // lastCellMerged is set by \lastrow, and the next \row or \nestrow then finishes the
            // table and computes its spans.
            bool lastCellMerged = false;
            int c = 0;
            // firstRowMerged is set when \itap opens a nested table. It changes how \*, \clvmrg
            // and \clwWidth are handled until that table is finished.
            bool firstRowMerged = false;
            // icuEating is true only between a '{' and the first control word after it.
            bool icuEating = false;
            int rowHeight = 0;
            // readSkippedGroupText lets a group that opens with \rtlch have its text read even
            // inside a skipped \info or \stylesheet group.
            bool readSkippedGroupText = false;
            int arbitraryControlCounter = 0;
            // A stream that does not start with '{' leaves the depth at 0. The loop then never
            // runs, and only the empty pending paragraph is added.
            if ( m_stm.ReadByte() == '{' )
                arbitraryControlCounter++;
            long lastPos = m_stm.Position - 1;
            Stack<bool> currentStackState = new Stack<bool>( );
            currentStackState.Push( false );
            Stack<int> spPerCharStack = new Stack<int>( );
            spPerCharStack.Push( 0 );
            while ( arbitraryControlCounter > 0 && m_stm.Position > lastPos)
            {
                lastPos = m_stm.Position;
                c = m_stm.ReadByte();
                if ( c == -1 )
                    break;
                // One whitespace byte is dropped per pass unless the document is
                // HTML-encapsulated. A second space in a row reaches the text branch.
                if ( Char.IsWhiteSpace( (char)c ) && !m_document.IsHtml)
                    c = m_stm.ReadByte();
                // A '<!' run is skipped through to '>'. Otherwise the byte after '<' is put back,
                // and the '<' itself starts a text run at the bottom of the loop.
                if ( c == '<' )
                {
                    c = m_stm.ReadByte();
                    if ( c == '!' )
                    {
                        do
                        {
                            c = m_stm.ReadByte();
                        } while ( c != '>' && c != -1 );
                        continue;
                    }
                    if ( c != -1 )
                        m_stm.Seek( -1, SeekOrigin.Current );
                    // While text is being skipped or a fallback marker is pending, the '<' is
                    // dropped and uses up one marker.
                    if ( skipText || ( currentStackState.Count != 0 && currentStackState.Peek() ) )
                    {
                        if ( currentStackState.Count != 0 )
                            currentStackState.Pop();
                        continue;
                    }
                }
                else
                {
                    if ( c == '\r' )
                        continue;
                    else if ( c == '\n' )
                        continue;
                    else if ( c == '{' )
                    {
                        // Opening a group pushes the state in force and lets the group work on a
                        // clone, so formatting words inside it are undone at the matching '}'.
                        // m_parentState first moves to the current state if the two differ.
                        if ( (object)m_parentState != (object)m_currentState )
                            m_parentState = m_currentState;
                        m_currentState = m_parentState.Clone() as RTFReaderState;
                        if ( skipGroup )
                            skipCount++;
                        m_stateStack.Push( m_parentState );
                        icuEating = true;
                        arbitraryControlCounter++;
                        continue;
                    }
                    else if ( c == '}' )
                    {
                        if ( spPerCharStack.Count != 0 )
                        {
                            spPerCharStack.Pop();
                            currentStackState.Clear();
                        }
                        arbitraryControlCounter--;
                        if ( arbitraryControlCounter > 0 )
                            m_currentState = m_stateStack.Pop();
                        // When the document group closes while the pending paragraph is still
                        // empty, that paragraph is added anyway.
                        if ( arbitraryControlCounter == 0 && currentParagraphObj.TextList.Count == 0 )
                        {
                            m_document.AddObject( currentParagraphObj );
                        }
                        readSkippedGroupText = false;
                        // skipCount is traced like this for {\stylesheet{\s0 Normal;}}:
                        // \stylesheet sets it to 0, the inner '{' makes it 1, the inner '}' makes
                        // it 0, and the outer '}' makes it -1, which ends the skip.
                        if ( skipGroup )
                            skipCount--;
                        if ( skipCount < 0 )
                            skipGroup = false;
                        continue;
                    }
                    else if (c == '\\')
                    {
                        ctlWord = RtfUtil.ReadControlWord(m_stm);
                        // A group that opens with \rtlch has its text read even while skipGroup is
                        // set.
                        if (ctlWord.Equals("rtlch") && icuEating)
                            readSkippedGroupText = true;
                        icuEating = false;
                        if ( ctlWord == "tab" )
                        {
                            // \tab produces no text.
                            continue;
                        }
                        else if ( ctlWord == "pict" )
                        {
                            // Text collected so far is flushed as its own paragraph, so the
                            // picture keeps its place in document order.
                            if ( currentParagraphObj.TextList.Count > 0 )
                            {
                                m_document.AddObject( currentParagraphObj );
                                currentParagraphObj = new ParagraphObj();
                            }
                            // Steps back over the five characters of \pict so ReadImage reads the
                            // word and creates its RTFImage.
                            m_stm.Seek( -5, SeekOrigin.Current );
                            RTFImage img = ReadImage();
                            if ( img != null )
                            {
                                m_document.AddObject( img );
                            }
                            continue;
                        }
                        else if ( ctlWord == "pard" )
                        {
                            // The formatting helpers below each change m_currentState and return
                            // false, so any of these words ends \htmlrtf skipping.
                            skipText = ParsePard( skipText );
                            continue;
                        }
                        else if ( ctlWord == "sectd" )
                        {
                            currentParagraphObj = ParseSectd( currentParagraphObj, nestTable );
                            continue;
                        }
                        else if ( ctlWord == "rtlpar" )
                        {
                            skipText = ParseRtlpar( skipText );
                            continue;
                        }
                        else if ( ctlWord == "ql" )
                        {
                            skipText = ParseQl( skipText );
                            continue;
                        }
                        else if ( ctlWord == "qc" )
                        {
                            skipText = ParseQc( skipText );
                            continue;
                        }
                        else if ( ctlWord == "qr" )
                        {
                            skipText = ParseQr( skipText );
                            continue;
                        }
                        else if ( ctlWord == "qj" )
                        {
                            skipText = ParseQj( skipText );
                            continue;
                        }
                        else if ( ctlWord == "b" )
                        {
                            skipText = ParseB( skipText );
                            continue;
                        }
                        else if ( ctlWord == "b0" )
                        {
                            skipText = ParseB0( skipText );
                            continue;
                        }
                        else if ( ctlWord == "i" )
                        {
                            skipText = ParseI( skipText );
                            continue;
                        }
                        else if ( ctlWord == "i0" )
                        {
                            skipText = ParseI0( skipText );
                            continue;
                        }
                        else if ( ctlWord == "ul" )
                        {
                            skipText = ParseUl( skipText );
                            continue;
                        }
                        else if ( ctlWord == "ulnone" )
                        {
                            skipText = ParseUlnone( skipText );
                            continue;
                        }
                        else if ( ctlWord == "strike" )
                        {
                            skipText = ParseStrike( skipText );
                            continue;
                        }
                        else if ( ctlWord == "fonttbl" )
                        {
                            ParseFonttbl();
                            continue;
                        }
                        else if ( ctlWord == "info" || ctlWord == "stylesheet" )
                        {
                            // \info and \stylesheet suppress their text. Their control words are
                            // still processed, but the changes are undone when their groups close.
                            skipGroup = true;
                            skipCount = 0;
                            continue;
                        }
                        else if ( ctlWord == "colortbl" )
                        {
                            ParseColortbl();
                            continue;
                        }
                        else if ( ctlWord == "htmlrtf" || ctlWord == "htmlrtf1" )
                        {
                            // \htmlrtf starts skipping, and \htmlrtf0 or a later formatting word
                            // stops it.
                            skipText = true;
                            continue;
                        }
                        else if ( ctlWord == "htmlrtf0" )
                        {
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord == "*" )
                        {
                            // Looks ahead at the word after \* without ReadControlWord. The
                            // backslash is skipped, letters and digits are collected, and the byte
                            // that ended the word is put back.
                            long pos = m_stm.Position;
                            m_stm.ReadByte();
                            string nextCtrlWord = "shppict";
                            StringBuilder nextControlWord = new StringBuilder();
                            c = m_stm.ReadByte();
                            while ( Char.IsLetterOrDigit( (char)c ) )
                            {
                                nextControlWord.Append( (char)c );
                                c = m_stm.ReadByte();
                            }
                            m_stm.Seek( -1, SeekOrigin.Current );
                            // A \*\htmltag destination marks the document as HTML-encapsulated,
                            // which turns off whitespace dropping. The content of the destination
                            // is then parsed like any other input.
                            if ( nextControlWord.ToString().Contains("htmltag" ) )
                            {
                                m_document.IsHtml = true;
                                    continue;
                            }
                            else if ( nextControlWord.ToString() == "pn" )
                            {
                                // A \*\pn group sets the list type of the current state: numbered
                                // when the group contains pnstart, otherwise bulleted. ReadComment
                                // consumes the group.
                                if ( ReadComment().Contains("pnstart") )
                                {
                                    m_currentState.ParaListType = "numbered";
                                    continue;
                                }
                                else
                                {
                                    m_currentState.ParaListType = "bulleted";
                                    continue;
                                }
                            }
                            else if ( firstRowMerged )
                            {
                                // Inside a nested table opened by \itap, any other \* destination
                                // word is dropped, but the content of its group is still parsed.
                                continue;
                            }
                            else if ( nextControlWord.ToString() == nextCtrlWord )
                            {
                                // A \*\shppict picture flushes the pending paragraph first, or
                                // flushes it when a page break is pending even if it holds no
                                // text.
                                if ( currentParagraphObj.TextList.Count > 0 || currentParagraphObj.PageBreakBefore )
                                {
                                    m_document.AddObject( currentParagraphObj );
                                    currentParagraphObj = new ParagraphObj();
                                }
                                RTFImage img = ReadImage();
                                if ( img != null )
                                {
                                    m_document.AddObject( img );
                                }
                                continue;
                            }
                            else
                            {
                                // Any other destination is re-read whole from just after \*. A
                                // bookmark start adds a bookmark, and a field instruction with
                                // HYPERLINK after its start sets the current link. The text of any
                                // other destination is discarded.
                                m_stm.Seek( pos, SeekOrigin.Begin );
                                comment = ReadComment();
                                comment = comment.Trim( '\\' );
                                if ( comment.StartsWith("bkmkstart" ) )
                                {
                                    HandleCommentAsBookmark( comment );
                                    continue;
                                }
                                else if ( comment.StartsWith( ControlWordType.FieldInstruction.ToString() ) )
                                {
                                    // HYPERLINK must appear after the start of the instruction,
                                    // because a match at index 0 is ignored.
                                    int idx = comment.IndexOf( "HYPERLINK" );
                                    if ( idx > 0 )
                                    {
                                        HandleCommentAsLink( comment, idx );
                                    }
                                    continue;
                                }
                            }
                        }
                        else if ( ctlWord == "nonshppict" )
                        {
                            // \nonshppict holds an alternative picture, and it is discarded whole.
                            ReadComment();
                            continue;
                        }
                        else if ( ctlWord == "shp" )
                        {
                            currentParagraphObj = ParseShp( currentParagraphObj, fontResources);
                            continue;
                        }
                        else if ( ctlWord == "page" )
                        {
                            // A page break is kept as the literal run \page in the paragraph text.
                            currentParagraphObj.TextList.Add( new TextObj( "\\page" ) );
                            continue;
                        }
                        else if ( ctlWord == "line" )
                        {
                            currentParagraphObj.TextList.Add( new TextObj( "\n" ) );
                            continue;
                        }
                        else if ( ctlWord.Equals( "par" ) )
                        {
                            currentParagraphObj = ParsePar( currentParagraphObj, nestTable );
                            continue;
                        }
                        else if ( ctlWord == "clvmrg" )
                        {
                            // Records the vertical merge for the cell currently being defined.
                            ParseClvmrg( firstRowMerged );
                            continue;
                        }
                        else if ( ctlWord.Equals( "trowd" ) )
                        {
                            // \trowd and \intbl open a table frame only when no table is open, so
                            // later rows reuse the same frame.
                            nestTable = ParseTrowd( nestTable );
                            continue;
                        }
                        else if ( ctlWord.Equals( "intbl" ) )
                        {
                            nestTable = ParseIntbl( nestTable );
                            continue;
                        }
                        else if ( ctlWord == "cell" )
                        {
                            // \cell outside a table is ignored.
                            if ( !nestTable )
                                continue;
                            ParseCell( ref currentParagraphObj, ref inheritedProps );
                            continue;
                        }
                        else if ( ctlWord == "header" || ctlWord == "headerl" || ctlWord == "headerr" || ctlWord == "headerf" ||
                                    ctlWord == "footer" || ctlWord == "footerl" || ctlWord == "footerf" || ctlWord == "footerr" )
                        {
                            // Header and footer groups are read and discarded, so their text never
                            // reaches the document.
                            ReadComment();
                            continue;
                        }
                        else if ( ctlWord == "nonesttables" )
                        {
                            ReadComment();
                            continue;
                        }
                        else if ( ctlWord == "nestcell" )
                        {
                            // A nested cell closes like \cell, but without widths, edges or merge
                            // flags.
                            currentParagraphObj = ParseNestcell( currentParagraphObj );
                            continue;
                        }
                        
                        else if ( ctlWord == "nestrow" )
                        {
                            // Closes a nested row. The row takes the current rowHeight and joins
                            // the top table, a fresh row starts, and the closed-cell and
                            // definition counters and the merge, width and edge lists are reset
                            // for the next row.
                            RTFTable pt = m_tables.Pop();
                            RTFTableRow pr = m_rows.Pop();
                            pr.Height = rowHeight;
                            pt.AddRow( pr );
                            m_tables.Push( pt );
                            m_rows.Push( new RTFTableRow() );
                            m_cellsNumber[ m_cellsNumber.Count - 1 ] = 0;
                            m_cellNo[ m_cellNo.Count - 1 ] = 0;
                            m_veMergedCells.Pop();
                            m_veMergedCells.Push( new ArrayList() );
                            m_cellsWidth.Pop();
                            m_cellsWidth.Push( new ArrayList() );
                            m_cellxsWidth.Pop();
                            m_cellxsWidth.Push( new ArrayList() );
                            // Without an earlier \lastrow, the nested table stays open for more
                            // rows.
                            if ( !lastCellMerged ) //single row merging left
                                continue;
                            // After \lastrow the nested table is finished. Spans are computed, its
                            // frame is removed from every stack and list, and the table becomes
                            // content of the enclosing table's current cell.
                            pt = m_tables.Pop();
                            ArrayList cellxs = new ArrayList();
                            // First pass: each cell's Offset becomes the previous cell's right
                            // edge, starting at 0, and every distinct right edge of a cell with
                            // attributes is collected. Once sorted, these are the table's column
                            // boundaries.
                            for ( int ri = 0; ri < pt.RowCount; ri++ )
                            {
                                RTFTableRow tr = (RTFTableRow) pt[ ri ];
                                int xo = 0;
                                for ( int ci = 0; ci < tr.CellCount; ci++ )
                                {
                                    RTFTableCell x = tr[ ci ] as RTFTableCell;
                                    x.Offset = xo;
                                    xo = x.Cellx;
                                    if ( !cellxs.Contains( xo ) && x.Attributes.Attributes.Count != 0 )
                                        cellxs.Add( xo );
                                }
                            }
                            cellxs.Sort();
                            for ( int ri = 0; ri < pt.RowCount; ri++ )
                            {
                                RTFTableRow tr = pt[ ri ] as RTFTableRow;
                                int xo = 0, cNo = 0;
                                // A row with more cells than boundaries stops the span pass for
                                // itself and all later rows.
                                if ( tr.CellCount > cellxs.Count ) //imposible to merge left this row, such case indicate something wrong
                                    break;
                                for ( int ci = 0; ci < tr.CellCount; ci++ )
                                {
                                    RTFTableCell x = tr[ ci ] as RTFTableCell;
                                    xo = x.Cellx;
                                    // With boundaries 2000, 4000 and 6000, and a row whose cells
                                    // end at 2000 and 6000, the first cell compares against 2000
                                    // and moves on. The second cell compares 4000, which is
                                    // smaller, so ColSpan gains one, then compares 6000 and stops.
                                    // The index advances on every comparison, including the failed
                                    // last one.
                                    while ( cellxs.Count > cNo && xo > (int) cellxs[ cNo++ ] )
                                        x.ColSpan++;
                                    int yo = ri;
                                    // A vertically merged cell walks up row by row looking for a
                                    // cell at the same Offset with the same width or right edge.
                                    // It adds one to that cell's RowSpan and carries on from it
                                    // while that cell is merged too, stopping at the first row.
                                    while ( x.IsVMerged )
                                    {
                                        if ( yo == 0 )
                                            break;
                                        RTFTableRow tu = pt[ --yo ] as RTFTableRow;
                                        for ( int xi = 0; xi < tu.CellCount; xi++ )
                                        {
                                            RTFTableCell u = tu[ xi ] as RTFTableCell;
                                            if ( u.Offset == x.Offset )
                                            {
                                                if ( u.CellWidth == x.CellWidth || u.Cellx == x.Cellx ) //discusable
                                                {
                                                    (tu[ xi ] as RTFTableCell).RowSpan++;
                                                    x = u;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The nested frame is popped from every parallel structure, so the
                            // enclosing table's counters and lists become the top entries again.
                            m_rows.Pop();
                            m_cells.Pop();
                            m_cellNo.RemoveAt( m_cellNo.Count - 1 );
                            m_veMergedCells.Pop();
                            m_cellsNumber.RemoveAt( m_cellsNumber.Count - 1 );
                            m_cellsWidth.Pop();
                            m_cellxsWidth.Pop();
                            // The finished nested table is added to the enclosing table's current
                            // cell, which is pushed back so that later content joins it.
                            RTFTableCell tc = m_cells.Pop();
                            tc.AddObject( this, pt );
                            m_cells.Push( tc );
                            lastCellMerged = false;
                            // firstRowMerged stays set while more than one table frame remains
                            // open.
                            if ( m_tables.Count <= 1 )
                                firstRowMerged = false;
                            continue;
                        }
                        else if ( ctlWord == "row" )
                        {
                            // Per-row cell attribute definitions are cleared at every \row, even
                            // outside a table.
                            m_cellAttributesOfCurrentRow.Clear();
                            if ( !nestTable )
                                continue;
                            RTFTable nestedTable = m_tables.Pop();
                            RTFTableRow nestedRow = m_rows.Pop();
                            nestedRow.Height = rowHeight;
                            // A row whose cells had no clwWidth or cellx definitions copies
                            // height, widths, merge flags, right edges and attributes cell by cell
                            // from the previous row, for as many cells as both rows have.
                            if ( inheritedProps )
                            {
                                if ( nestedTable.RowCount > 0 )
                                {
                                    RTFTableRow previusRow = (RTFTableRow) nestedTable[ nestedTable.RowCount - 1 ];
                                    nestedRow.Height = previusRow.Height;
                                    for ( int i = 0; i < previusRow.CellCount && i < nestedRow.CellCount; i++ )
                                    {
                                        ( nestedRow[ i ] as RTFTableCell ).CellWidth = ( previusRow[ i ] as RTFTableCell ).CellWidth;
                                        ( nestedRow[ i ] as RTFTableCell ).IsVMerged = ( previusRow[ i ] as RTFTableCell ).IsVMerged;
                                        ( nestedRow[ i ] as RTFTableCell ).Cellx = ( previusRow[ i ] as RTFTableCell ).Cellx;
                                        ( nestedRow[ i ] as RTFTableCell ).Attributes.Attributes = ( previusRow[ i ] as RTFTableCell ).Attributes.Attributes;
                                    }
                                }
                                inheritedProps = false;
                            }
                            nestedTable.AddRow( nestedRow );
                            m_tables.Push( nestedTable );
                            m_rows.Push( new RTFTableRow() );
                            m_cellsNumber[ m_cellsNumber.Count - 1 ] = 0;
                            m_cellNo[ m_cellNo.Count - 1 ] = 0;
                            m_veMergedCells.Pop();
                            m_veMergedCells.Push( new ArrayList() );
                            m_cellsWidth.Pop();
                            m_cellsWidth.Push( new ArrayList() );
                            m_cellxsWidth.Pop();
                            m_cellxsWidth.Push( new ArrayList() );
                            if ( !lastCellMerged ) //single row merging left
                                continue;
                            // After \lastrow the table is finished with the same span computation
                            // as for \nestrow. It is added to the document, and its frame is
                            // popped.
                            nestedTable = m_tables.Pop();
                            ArrayList cellxs = new ArrayList();
                            for ( int ri = 0; ri < nestedTable.RowCount; ri++ )
                            {
                                RTFTableRow tr = nestedTable[ ri ] as RTFTableRow;
                                int xo = 0;
                                for ( int ci = 0; ci < tr.CellCount; ci++ )
                                {
                                    RTFTableCell x = tr[ ci ] as RTFTableCell;
                                    x.Offset = xo;
                                    xo = x.Cellx;
                                    if ( !cellxs.Contains( xo ) && x.Attributes.Attributes.Count != 0 )
                                        cellxs.Add( xo );
                                }
                            }
                            cellxs.Sort();
                            for ( int ri = 0; ri < nestedTable.RowCount; ri++ )
                            {
                                RTFTableRow tr = nestedTable[ ri ] as RTFTableRow;
                                int xo = 0, cNo = 0;
                                if ( tr.CellCount > cellxs.Count ) //imposible to merge left this row, such case indicate something wrong
                                    break;
                                for ( int ci = 0; ci < tr.CellCount; ci++ )
                                {
                                    RTFTableCell x = tr[ ci ] as RTFTableCell;
                                    xo = x.Cellx;
                                    while ( cellxs.Count > cNo && xo > (int) cellxs[ cNo++ ] )
                                        x.ColSpan++;
                                    int yo = ri;
                                    while ( x.IsVMerged )
                                    {
                                        if ( yo == 0 )
                                            break;
                                        RTFTableRow tu = nestedTable[ --yo ] as RTFTableRow;
                                        for ( int xi = 0; xi < tu.CellCount; xi++ )
                                        {
                                            RTFTableCell u = tu[ xi ] as RTFTableCell;
                                            if ( u.Offset == x.Offset )
                                            {
                                                if ( u.CellWidth == x.CellWidth || u.Cellx == x.Cellx ) //discusable
                                                {
                                                    (tu[ xi ] as RTFTableCell).RowSpan++;
                                                    x = u;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Top-level tables go into the document only here, or at the end of
                            // ReadDocument if no \lastrow is found.
                            m_document.AddObject( nestedTable );
                            m_rows.Pop();
                            m_cells.Pop();
                            m_cellNo.RemoveAt( m_cellNo.Count - 1 );
                            m_veMergedCells.Pop();
                            m_cellsNumber.RemoveAt( m_cellsNumber.Count - 1 );
                            m_cellsWidth.Pop();
                            m_cellxsWidth.Pop();
                            // nestTable ends only when no table frame remains open.
                            if ( m_tables.Count == 0 )
                                nestTable = false;
                            lastCellMerged = false;
                            continue;
                        }
                        else if ( ctlWord == "lastrow" )
                        {
                            // \lastrow only flags the row; the span work happens at the \row or
                            // \nestrow that follows.
                            lastCellMerged = true;
                            continue;
                        }
                        else if ( ctlWord == "~" )
                        {
                            // \~ becomes a no-break space (U+00A0) with the current text
                            // attributes.
                            currentParagraphObj.TextList.Add( new TextObj( "\u00A0" ) { Attributes = GetCurrentTextAttributes( fontResources ) } );
                            continue;
                        }
                        else if ( ctlWord == "pagebb" )
                        {
                            // The page break is stored on the paragraph, and it also makes a
                            // following \shppict flush this paragraph.
                            currentParagraphObj.PageBreakBefore = true;
                            continue;
                        }
                        // \fN selects the font. The parse guard leaves fi, fs and other words
                        // starting with f to later branches.
                        if ( ctlWord.StartsWith( "f" ) && int.TryParse( ctlWord.Substring( "f".Length ), out int fontId ))
                        {
                            m_currentState.FontId = fontId;
                        }
                        else if ( ctlWord.StartsWith( "u" ) )
                        {
                            if ( (ctlWord[ 1 ] < '0' || ctlWord[ 1 ] > '9') && ctlWord[1] != '-' )
                            {
                                if ( ctlWord[ 1 ] == 'c' && ctlWord[ 2 ] != '1' )
                                {
                                    int cn = 0;
                                    int.TryParse( ctlWord.Substring( 2 ), out cn );
                                    spPerCharStack.Push( cn );
                                    for ( int i = 0; i < cn; i++ )
                                    {
                                        currentStackState.Push( true );
                                    }
                                }
                            }
                            else
                            {
                                int ch;
                                string hexChar;

                                if ( int.TryParse( ctlWord.Substring(1), out ch))
                                {
                                    if ( ch < 0)
                                        ch += 65536;
                                    if ( 0 < ch && ch < 1114111 )
                                    {
                                        // 55296 to 57343 is the surrogate range, which
                                        // ConvertFromUtf32 rejects. A surrogate half is therefore
                                        // kept as a lone char and joined to its partner below.
                                        if ( 55296 > ch || ch > 57343 )
                                        {
                                            hexChar = Char.ConvertFromUtf32( ch );
                                        }
                                        else
                                        {
                                            hexChar = ((char) ch).ToString();
                                        }
                                        
                                    }
                                    else
                                    {
                                        // A value of 0, or of 1114111 and above, has its decimal
                                        // digits reparsed as hexadecimal before conversion.
                                        ch = int.Parse( ch.ToString(), System.Globalization.NumberStyles.HexNumber );
                                        hexChar = Char.ConvertFromUtf32( ch );
                                    }
                                }
                                else
                                {
                                    // When the number does not parse, the literal text ?((( is
                                    // emitted in its place.
                                    hexChar = "?(((";
                                }
                                TextObj prev = null;
                                Dictionary<string, string> attrs = GetCurrentTextAttributes(fontResources);
                                if (currentParagraphObj.TextList.Count > 0 )
                                    prev = currentParagraphObj.TextList[currentParagraphObj.TextList.Count - 1];
                                if ( prev != null && prev.Text.Equals( hexChar ) && prev.Attributes.Count == attrs.Count &&
                                     prev.Attributes[ "font-name" ] != attrs[ "font-name" ] )
                                    prev.Attributes[ "font-name" ] = attrs[ "font-name" ];
                                else if ( prev != null && Char.IsLowSurrogate( hexChar[ 0 ] ) && prev.Text.Length == 1 && Char.IsHighSurrogate( prev.Text[ 0 ] ) )
                                    currentParagraphObj.TextList[ currentParagraphObj.TextList.Count - 1 ] = new TextObj( prev.Text + hexChar ) { Attributes = prev.Attributes };
                                else
                                    currentParagraphObj.TextList.Add( new TextObj( hexChar ) { Attributes = attrs } );

                                if (spPerCharStack.Count == 0 || spPerCharStack.Peek() == 0 )
                                    spPerCharStack.Push( 1 );
                                if ( currentStackState.Count != 0 )
                                {
                                    if ( !currentStackState.Count.Equals( spPerCharStack.Peek() ) && !currentStackState.Peek().Equals( true ) )
                                    {
                                        for ( int i = 0; i < spPerCharStack.Peek(); i++ )
                                        {
                                            currentStackState.Push( true );
                                        }
                                    }
                                }
                                else
                                {
                                    for ( int i = 0; i < spPerCharStack.Peek(); i++ )
                                    {
                                        currentStackState.Push( true );
                                    }
                                }
                                continue;
                            }
                        }
                        else if ( ctlWord.StartsWith( "pntext" ) )
                        {
                            // \pntext marks the current state as a list item and ends \htmlrtf
                            // skipping.
                            skipText = false;
                            m_currentState.ParaIsBulletedOrNumberred = true;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "sa" ) && float.TryParse( ctlWord.Substring( "sa".Length ), out float spacingAfter ) )
                        {
                            // Only the first \sa and the first \sb of a paragraph are kept, each
                            // divided by 15, so \sa300 becomes 20. This and the following
                            // formatting words also end \htmlrtf skipping.
                            if ( !currentParagraphObj.Attributes.ContainsKey( "spacing-after" ) )
                            {
                                currentParagraphObj.Attributes.Add( "spacing-after", (spacingAfter / 15 ).ToString() );
                            }
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "sb" ) && float.TryParse( ctlWord.Substring( "sb".Length ), out float spacingBefore ) )
                        {
                            if ( !currentParagraphObj.Attributes.ContainsKey( "spacing-before" ) )
                            {
                                currentParagraphObj.Attributes.Add( "spacing-before", ( spacingBefore / 15 ).ToString() );
                            }
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "slmult" ) && int.TryParse( ctlWord.Substring( "slmult".Length ), out int paraLnRle ) )
                        {
                            // Only \slmult0 changes the line spacing rule, setting it to atLeast.
                            if ( paraLnRle == 0 )
                            {
                                m_currentState.ParaLineSpacingRule = "atLeast";
                            }
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "cbpat" ) && int.TryParse( ctlWord.Substring( "cbpat".Length ), out int bg ) )
                        {
                            // \cbpatN sets the paragraph background to colour N from the 1-based
                            // table, keeping the colour's full Name (eight hex digits for a
                            // FromArgb colour, so red is ffff0000). It uses auto when N is 0 or
                            // out of range, and a later \cbpat overwrites the earlier one.
                            if ( !( currentParagraphObj.Attributes.ContainsKey( "background" ) ) )
                            {
                                currentParagraphObj.Attributes.Add( "background", ( bg > 0 && bg <= m_colorTable.Count ) ? m_colorTable[ bg - 1 ].Name.ToString() : "auto" );
                            }
                            else
                            {
                                currentParagraphObj.Attributes[ "background" ] = ( bg > 0 && bg <= m_colorTable.Count ) ? m_colorTable[ bg - 1 ].Name.ToString() : "auto";
                            }
                            skipText = false;
                            continue;
                        }
                        // if cell border is active
                        if ( m_cellBorderIsActive == true )
                        {
                            // Cell fill uses colour N from the 1-based table with the alpha pair
                            // removed, so Name ffff0000 gives ff0000, or auto when out of range.
                            // It is added to the last cell definition's attributes.
                            if ( ctlWord.StartsWith( "clcbpat" ) && int.TryParse( ctlWord.Substring( "clcbpat".Length ), out int fillColorIndex ) )
                            {
                                m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                .Attributes.Add( "fill", ( fillColorIndex > 0 && fillColorIndex <= m_colorTable.Count ) ? m_colorTable[ fillColorIndex - 1 ].Name.Substring( 2 ).ToString() : "auto" );
                                skipText = false;
                                continue;
                            }
                            else if ( ctlWord.StartsWith( "trbrdr" ) && ( ctlWord.Substring( "trbrdr".Length ).Length == 1 && "tblr".Contains( ctlWord.Substring( "trbrdr".Length ) ) ) )
                            {
                                // A \trbrdr side word means row borders follow, so cell border
                                // collection stops.
                                m_cellBorderIsActive = false;
                                skipText = false;
                                continue;
                            }
                            else if ( ctlWord.StartsWith( "clbrdr" ) && ( ctlWord.Substring( "clbrdr".Length ).Length == 1 && "tblr".Contains( ctlWord.Substring( "clbrdr".Length ) ) ) )
                            {
                                // Selects which cell side the later brdr words describe, and seeds
                                // that side's colour as auto on the current cell definition.
                                if (ctlWord.Substring( "clbrdr".Length ) == "t")
                                {
                                    m_cellBorderType = "top";
                                }
                                if ( ctlWord.Substring( "clbrdr".Length ) == "b" )
                                {
                                    m_cellBorderType = "bottom";
                                }
                                if ( ctlWord.Substring( "clbrdr".Length ) == "l" )
                                {
                                    m_cellBorderType = "left";
                                }
                                if ( ctlWord.Substring( "clbrdr".Length ) == "r" )
                                {
                                    m_cellBorderType = "right";
                                }
                                m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                .Attributes.Add( "border-" + m_cellBorderType + "-color", "auto" );
                                skipText = false;
                                continue;
                            }
                        }
                        // \clvertalt, \clvertalc or \clvertalb starts the attribute set of a new
                        // cell definition and opens cell border collection. Fill, borders and
                        // alignment are only recorded for cells whose definition contains one of
                        // these words.
                        if ( ctlWord.StartsWith( "clvertal" ) && ( ctlWord.Substring( "clvertal".Length ).Length == 1 ) &&
                                    ( "tcb".Contains( ctlWord.Substring( "clvertal".Length ) ) ) )
                        {
                            m_cellBorderIsActive = true;
                            m_cellAttributesOfCurrentRow.Add( new BaseObj() );
                            switch ( ctlWord.Substring( "clvertal".Length ) )
                            {
                                case "t":
                                    m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                        .Attributes.Add( "align", "top" );
                                    break;
                                case "c":
                                    m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                        .Attributes.Add( "align", "center" );
                                    break;
                                case "b":
                                    m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                        .Attributes.Add( "align", "bottom" );
                                    break;
                            }
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "brdr" ) && ( ctlWord.Substring( "brdr".Length ).Length == 1 ) &&
                                  ( "tblr".Contains( ctlWord.Substring("brdr".Length ) ) ) )
                        {
                            // Sets the paragraph border side for brdrt, brdrb, brdrl or brdrr. The
                            // one-character suffix test keeps brdrw, brdrcf and brdrnone out of
                            // this branch. The side's colour starts as auto, and
                            // ParaBorderIsActive lets the width and colour words that follow apply
                            // to it.
                            switch ( ctlWord.Substring( "brdr".Length ) )
                            {
                                case "t":
                                    m_currentState.ParaBorderType = "top";
                                    break;
                                case "b":
                                    m_currentState.ParaBorderType = "bottom";
                                    break;
                                case "l":
                                    m_currentState.ParaBorderType = "left";
                                    break;
                                case "r":
                                    m_currentState.ParaBorderType = "right";
                                    break;
                            }
                            string border_type = "border-" + m_currentState.ParaBorderType + "-color";
                            if ( !(currentParagraphObj.Attributes.ContainsKey( border_type )) )
                            {
                                currentParagraphObj.Attributes.Add( border_type, "auto" );
                            }
                            else
                            {
                                currentParagraphObj.Attributes[ border_type ] = "auto";
                            }
                            skipText = false;
                            m_currentState.ParaBorderIsActive = true;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "brdrw" ) && ( m_currentState.ParaBorderIsActive ||
                                  m_cellBorderIsActive ) )
                        {
                            // The border width is divided by 15, so \brdrw30 gives 2. It goes to
                            // the paragraph side, to the current cell side, or to both when both
                            // collections are active. A width that does not parse falls through to
                            // the later checks.
                            float borderWidth;
                            if ( float.TryParse( ctlWord.Substring( "brdrw".Length ), out borderWidth ) )
                            {
                                if ( m_currentState.ParaBorderIsActive )
                                {
                                    string border_width = "border-" + m_currentState.ParaBorderType + "-width";
                                    if ( !(currentParagraphObj.Attributes.ContainsKey( border_width )) )
                                    {
                                        currentParagraphObj.Attributes.Add( border_width, ( borderWidth / 15 ).ToString() );
                                    }
                                    else
                                    {
                                        currentParagraphObj.Attributes[ border_width ] = ( borderWidth / 15 ).ToString();
                                    }
                                }
                                if ( m_cellBorderIsActive == true )
                                {
                                    m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                    .Attributes.Add( "border-" + m_cellBorderType + "-width", (borderWidth / 15 ).ToString() );
                                }
                                skipText = false;
                                continue;
                            }
                        }
                        else if ( ctlWord.Equals( "brdrnone" ) && ( m_currentState.ParaBorderIsActive ||
                                    m_cellBorderIsActive ) )
                        {
                            // \brdrnone sets the active paragraph side and cell side widths to 0.
                            if ( m_currentState.ParaBorderIsActive )
                            {
                                string border_width = "border-" + m_currentState.ParaBorderType + "-width";
                                if ( !(currentParagraphObj.Attributes.ContainsKey( border_width )) )
                                {
                                    currentParagraphObj.Attributes.Add( border_width, "0" );
                                }
                                else
                                {
                                    currentParagraphObj.Attributes[ border_width ] = "0";
                                }
                            }
                            if ( m_cellBorderIsActive )
                            {
                                m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                    .Attributes.Add( "border-" + m_cellBorderType + "-width", "0" );

                            }
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "brdrcf" ) && ( m_currentState.ParaBorderIsActive ||
                                  m_cellBorderIsActive ) )
                        {
                            // The border colour is colour N from the 1-based table with the alpha
                            // pair removed, or auto when out of range. It overwrites the auto
                            // value seeded when the side was chosen.
                            int colorBorder;
                            if ( int.TryParse( ctlWord.Substring( "brdrcf".Length ), out colorBorder ) )
                            {
                                if ( m_currentState.ParaBorderIsActive )
                                {
                                    currentParagraphObj.Attributes[ "border-" + m_currentState.ParaBorderType + "-color" ] = ( colorBorder > 0 && colorBorder <= m_colorTable.Count ) ?
                                        m_colorTable[ colorBorder - 1 ].Name.Substring( 2 ) : "auto";
                                }
                                if ( m_cellBorderIsActive == true )
                                {
                                    m_cellAttributesOfCurrentRow[ m_cellAttributesOfCurrentRow.Count - 1 ]
                                        .Attributes[ "border-" + m_cellBorderType + "-color" ] = ( colorBorder > 0 && colorBorder <= m_colorTable.Count ) ?
                                                                                                m_colorTable[ colorBorder - 1 ].Name.Substring( 2 ) : "auto";

                                }
                                skipText = false;
                                continue;
                            }
                        }
                        else if ( ctlWord.StartsWith( "fi" ) && int.TryParse( ctlWord.Substring( "fi".Length ), out int firstIndent ) )
                        {
                            // Indents, text colour, highlight and font size update m_currentState,
                            // so they apply to text until the group closes or \pard resets them.
                            m_currentState.FirstLineIndent = firstIndent;
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "li" ) && int.TryParse( ctlWord.Substring( "li".Length ), out int leftIndent ) )
                        {
                            m_currentState.LeftIndent = leftIndent;
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "ri" ) && int.TryParse( ctlWord.Substring( "ri".Length ), out int rightIndent ) )
                        {
                            m_currentState.RightIndent = rightIndent;
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "cf" ) && int.TryParse( ctlWord.Substring( "cf".Length ), out int colorFont ) )
                        {
                            m_currentState.ColorFont = colorFont;
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith( "highlight" ) && int.TryParse( ctlWord.Substring( "highlight".Length ), out int highlight ) )
                        {
                            m_currentState.HighlightFont = highlight;
                            skipText = false;
                            continue;
                        }
                        else if ( ctlWord.StartsWith("fs") && float.TryParse( ctlWord.Substring( "fs".Length ), out float fontSize ) )
                        {
                            m_currentState.FontSize = fontSize;
                            skipText = false;
                            continue;
                        }
                        // \ansicpgN sets the document code page that ReadHexString uses for
                        // charset 0 and 1 fonts. A number that does not parse is ignored.
                        string searchCpgPatt = "ansicpg" ;
                        if ( ctlWord.StartsWith( searchCpgPatt ) )
                        {
                            try
                            {
                                int cpg = Int32.Parse( ctlWord.Substring( searchCpgPatt.Length, ctlWord.Length - searchCpgPatt.Length ) );
                                m_document.CodePage = cpg;
                            }
                            catch { }
                            continue;
                        }
                        // Row height is \trrhN divided by 20 with integer division, so \trrh400
                        // gives 20. Zero and negative results keep the previous value, and
                        // rowHeight is never reset, so later rows without \trrh reuse it.
                        string searchPattern = "trrh";
                        if ( ctlWord.StartsWith( searchPattern ) )
                        {
                            int rH = int.Parse( ctlWord.Substring( searchPattern.Length, ctlWord.Length - searchPattern.Length ) ) / 20;
                            if ( rH > 0 )
                                rowHeight = rH;
                            continue;
                        }
                        // Appends the width to the current level's list in definition order, and
                        // ParseCell later picks the entry at the closed-cell index.
                        searchPattern = "clwWidth";
                        if ( ctlWord.StartsWith( searchPattern ) )
                        {
                            ArrayList __cellsWidth = m_cellsWidth.Pop();
                            __cellsWidth.Add( int.Parse( ctlWord.Substring( searchPattern.Length, ctlWord.Length - searchPattern.Length ) ) );
                            m_cellsWidth.Push( __cellsWidth );
                            // Inside a nested table opened by \itap, the width is also written at
                            // once onto the row's cell at the current definition index. That cell
                            // must already be in the row.
                            if ( firstRowMerged )
                            {
                                RTFTableRow row = m_rows.Pop();
                                int cellNumber = m_cellsNumber[ m_cellsNumber.Count - 1 ];
                                RTFTableCell cell = row[ cellNumber ] as RTFTableCell;
                                ArrayList __tmp_cellsWidth = m_cellsWidth.Peek();
                                if ( cellNumber > __tmp_cellsWidth.Count - 1 )
                                {
                                    cell.CellWidth = 0;
                                }
                                else
                                {
                                    cell.CellWidth = (int) __tmp_cellsWidth[ cellNumber ];
                                }
                                row[ cellNumber ] = cell;
                                m_rows.Push( row );
                            }
                            continue;
                        }
                        // \cellxN closes one cell definition. It bumps the definition count used
                        // by \clvmrg, ends cell border collection, and records N as the cell's
                        // right edge.
                        searchPattern = "cellx";
                        if ( ctlWord.Contains( searchPattern ) )
                        {
                            m_cellsNumber[ m_cellsNumber.Count - 1 ]++;
                            m_cellBorderIsActive = false;
                            ArrayList __cellxsWidth = m_cellxsWidth.Pop();
                            __cellxsWidth.Add( int.Parse( ctlWord.Substring( searchPattern.Length, ctlWord.Length - searchPattern.Length ) ) );
                            m_cellxsWidth.Push( __cellxsWidth );
                            continue;
                        }
                        else if ( ctlWord.Contains( "itap" ) )
                        {
                            // \itapN gives the paragraph's table nesting depth, read from the
                            // characters after the first four.
                            int nesLev;
                            int.TryParse( ctlWord.Remove( 0, 4 ), out nesLev );
                            // First table on first levels
                            if ( m_tables.Count == 0 && nesLev > 0 )
                            {
                                // With no table open and N above 0, a first frame is opened just
                                // as \intbl would open it.
                                nestTable = true;
                                m_tables.Push( new RTFTable() );
                                m_rows.Push( new RTFTableRow() );
                                m_cells.Push( new RTFTableCell() );
                                m_cellNo.Add( 0 );
                                m_cellsNumber.Add( 0 );
                                m_veMergedCells.Push( new ArrayList() );
                                m_cellsWidth.Push( new ArrayList() );
                                m_cellxsWidth.Push( new ArrayList() );
                            }
                            // if a table is already open
                            if ( m_tables.Count > 0 && nesLev > m_tables.Peek().NestingLevel + 1)
                            {
                                // When N exceeds the top table's NestingLevel + 1, a nested frame
                                // is pushed with NestingLevel N - 1 and firstRowMerged is set.
                                // \nestrow later finishes it into the enclosing cell.
                                RTFTable nt = new RTFTable();
                                nt.NestingLevel = nesLev - 1;
                                m_tables.Push( nt );
                                m_cells.Push( new RTFTableCell() );
                                firstRowMerged = true;
                                m_rows.Push( new RTFTableRow() );
                                m_cellNo.Add( 0 );
                                m_cellsNumber.Add( 0 );
                                m_cellsWidth.Push( new ArrayList() );
                                m_cellxsWidth.Push( new ArrayList() );
                                m_veMergedCells.Push( new ArrayList() );
                            }
                            continue;
                        }

                        // Escapes are dropped while \htmlrtf skipping is on.
                        if ( skipText )
                            continue;
                        // SpecialCharacter turns escapes into text and returns "\0" for any other
                        // word, which is dropped here.
                        string cc = SpecialCharacter( ctlWord );
                        if ( cc[ 0 ] == '\0' )
                            continue;
                        // If previous character was not multiple
                        if ( currentStackState.Count == 0 || !currentStackState.Peek() )
                        {
                            currentParagraphObj.TextList.Add( new TextObj( cc ) { Attributes = GetCurrentTextAttributes( fontResources ) } );
                            continue;
                        }
                        // If part of a multiple char character then ignore count down
                        currentStackState.Pop();
                        continue;
                    }
                    else
                    {
                        // A plain byte is dropped while skipping or while a fallback marker is
                        // pending. A space does not use up a marker.
                        if ( skipText || ( currentStackState.Count != 0 && currentStackState.Peek() ) )
                        {
                            if ( currentStackState.Count != 0 && c != ' ' )
                                currentStackState.Pop();
                            continue;
                        }
                    }
                }
                // Text is read outside skipped groups, or inside one when the group opened with
                // \rtlch. The stream steps back onto the first text byte, the paragraph attributes
                // are refreshed from the current state, and a non-empty run is added with the
                // current text attributes.
                if ( readSkippedGroupText || !skipGroup )
                {
                    m_stm.Seek( -1, SeekOrigin.Current );
                    StringBuilder commentBuilder = new StringBuilder( buffer );
                    commentBuilder.Append(RtfUtil.ReadDataAsText(m_stm ));
                    buffer = "";
                    SetCurrentParagraphAttributes( currentParagraphObj );
                    if ( !string.IsNullOrEmpty( commentBuilder.ToString() ) )
                    {
                        currentParagraphObj.TextList.Add( new TextObj( commentBuilder.ToString() ) { Attributes = GetCurrentTextAttributes( fontResources ) } );
                    }
                }
            }
            // Tables still open at the end, with no \lastrow seen, are appended in stack order,
            // innermost first, after everything else. The pending paragraph follows unless it was
            // already added.
            m_document.Content.AddRange( m_tables );
            if ( !m_document.Content.Contains( currentParagraphObj ) )
                m_document.Content.Add( currentParagraphObj );
        }

        /// <summary>
        /// Extracts a HYPERLINK target from a field instruction comment. The target is the text
        /// after HYPERLINK and one separator, up to the first '}'. When that text is only a quote
        /// mark, the target is taken instead from after the InsertedRSID marker that follows,
        /// between its next space and the next '}'. A non-empty result goes to ProcessLinkData.
        /// </summary>
        private void HandleCommentAsLink(string comment, int macroIdx)
        {
            // The end index is found before the comment is trimmed, and the substring bounds below
            // rely on it.
            int dataEndIdx = comment.IndexOf('}');
            comment = comment.Trim();
            int startIdx = macroIdx + "HYPERLINK".Length;
            string linkData;
            if (startIdx < dataEndIdx && dataEndIdx < comment.Length)
                linkData = comment.Substring(startIdx + 1, (dataEndIdx - startIdx - 1));
            else if (startIdx < comment.Length)
                linkData = comment.Substring(startIdx + 1);
            else
                return;
            if (string.IsNullOrEmpty(linkData))
                return;
            if (linkData == "\"")
            {
                linkData = string.Empty;
                startIdx = comment.IndexOf(ControlWordType.InsertedRSID.ToString(), dataEndIdx);
                if (startIdx > -1)
                {
                    startIdx = comment.IndexOf(" ", startIdx);
                    dataEndIdx = comment.IndexOf('}', startIdx);
                    linkData = comment.Substring(startIdx + 1, (dataEndIdx - startIdx - 1));
                }

            }
            if (string.IsNullOrEmpty(linkData))
                return;
            ProcessLinkData(linkData);
        }

        /// <summary>
        /// Splits the link data on whitespace. A \\l switch marks the link as local, and the first
        /// other non-empty token, with quotes trimmed, becomes the link. For example, \\l
        /// "Section1" gives a local link to Section1, and an empty pair "" is skipped.
        /// </summary>
        private void ProcessLinkData(string linkData)
        {
            foreach (string data in linkData.Split())
            {
                if (!string.IsNullOrEmpty(data) && data != "\"\"")
                {
                    if (data == "\\\\l")
                        m_parentState.IsLocalLink = true;
                    else
                    {
                        // The link is set on m_parentState, so it survives the close of the
                        // instruction group and is cloned into the field result group, where
                        // GetTextAttributes can attach it to the text.
                        m_parentState.CurrentLink = data.Trim('"');
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A bookmark start comment must split into exactly two tokens, such as bkmkstart Intro.
        /// The second token names a new BookmarkObj and becomes an internal link key. Names with
        /// spaces or extra tokens produce nothing.
        /// </summary>
        private void HandleCommentAsBookmark(string comment)
        {
            string[] bookmarks = comment.Split();
            if (bookmarks.Length == 2)
            {
                BookmarkObj obj = new BookmarkObj();
                obj.AddAttribute("name", bookmarks[1]);
                m_document.AddObject(obj);
                m_document.LinkKeys.Add(bookmarks[1] + "|internal");
            }
        }

        /// <summary>
        /// Closes a nested cell. The paragraph goes into the cell, the cell joins the current row,
        /// a fresh cell and paragraph start, and the closed-cell count rises. No widths, edges or
        /// merge flags are applied here.
        /// </summary>
        private ParagraphObj ParseNestcell(ParagraphObj currentParagraphObj)
        {
            RTFTableCell c = m_cells.Pop();
            c.AddObject(this, currentParagraphObj);
            m_cellNo[m_cellNo.Count - 1]++;
            m_cells.Push(new RTFTableCell());
            RTFTableRow r = m_rows.Pop();
            r.AddCell(c);
            m_rows.Push(r);
            currentParagraphObj = new ParagraphObj();
            return currentParagraphObj;
        }

        /// <summary>
        /// Closes a cell at \cell. The cell is marked vertically merged if its index is in the
        /// row's merge list, and it takes its width and right edge from the definitions at the same
        /// index. For example, widths 3000 and 2000 give the second cell 2000 and a third cell 0.
        /// Empty lists set inheritedProps. The caller's paragraph is replaced through ref.
        /// </summary>
        private void ParseCell(ref ParagraphObj currentParagraphObj, ref bool inheritedProps)
        {
            RTFTableCell c = m_cells.Pop();
            if (m_veMergedCells.Peek().Contains(m_cellNo[m_cellNo.Count - 1]))
                c.IsVMerged = true;
            ArrayList _cellWidths = m_cellsWidth.Peek();
            if (_cellWidths.Count > 0)
            {
                if ((_cellWidths.Count - 1) < m_cellNo[m_cellNo.Count - 1])
                {
                    c.CellWidth = 0;
                }
                else
                {
                    c.CellWidth = (int)_cellWidths[m_cellNo[m_cellNo.Count - 1]];
                }
            }
            else
            {
                inheritedProps = true;
            }
            ArrayList _cellOffsets = m_cellxsWidth.Peek();
            if (_cellOffsets.Count > 0)
            {
                if ((_cellOffsets.Count - 1) < m_cellNo[m_cellNo.Count - 1])
                {
                    c.Cellx = 0;
                }
                else
                {
                    c.Cellx = (int)_cellOffsets[m_cellNo[m_cellNo.Count - 1]];
                }
            }
            else
            {
                inheritedProps = true;
            }
            // The paragraph goes into the cell, and the cell into the row, before the closed-cell
            // count moves on to the next definition.
            c.AddObject(this, currentParagraphObj);
            m_cellNo[m_cellNo.Count - 1]++;
            m_cells.Push(new RTFTableCell());
            RTFTableRow r = m_rows.Pop();
            r.AddCell(c);
            m_rows.Push(r);
            currentParagraphObj = new ParagraphObj();
        }

        /// <summary>
        /// Opens a table frame when none is open: a new table, row and cell, zeroed cell counters,
        /// and empty merge, width and edge lists, all pushed together. It returns true either way,
        /// and ParseTrowd does the same for \trowd.
        /// </summary>
        private bool ParseIntbl(bool table)
        {
            if (!table)
            {
                table = true;
                m_tables.Push(new RTFTable());
                m_rows.Push(new RTFTableRow());
                m_cells.Push(new RTFTableCell());
                m_cellNo.Add(0);
                m_cellsNumber.Add(0);
                m_veMergedCells.Push(new ArrayList());
                m_cellsWidth.Push(new ArrayList());
                m_cellxsWidth.Push(new ArrayList());
            }
            return table;
        }

        private bool ParseTrowd(bool table)
        {
            if (!table)
            {
                table = true;
                m_tables.Push(new RTFTable());
                m_rows.Push(new RTFTableRow());
                m_cells.Push(new RTFTableCell());
                m_cellNo.Add(0);
                m_cellsNumber.Add(0);
                m_veMergedCells.Push(new ArrayList());
                m_cellsWidth.Push(new ArrayList());
                m_cellxsWidth.Push(new ArrayList());
            }
            return table;
        }

        /// <summary>
        /// \clvmrg comes before its \cellx, so the count of cellx words already seen equals the
        /// index of the cell being defined. \cellx2000\clvmrg\cellx4000 records 1, and ParseCell
        /// marks the second closed cell. For a nested table, the row's cell at that index is also
        /// marked now.
        /// </summary>
        private void ParseClvmrg(bool isNestedTable)
        {
            ArrayList _tmp2 = m_veMergedCells.Pop();
            _tmp2.Add(m_cellsNumber[m_cellsNumber.Count - 1]);
            m_veMergedCells.Push(_tmp2);
            if (isNestedTable)
            {
                RTFTableRow row = m_rows.Pop();
                int _tmp = m_cellsNumber[m_cellsNumber.Count - 1];
                RTFTableCell cell = (RTFTableCell)row[_tmp];
                if(m_veMergedCells.Peek().Contains(_tmp))
                    cell.IsVMerged = true;
                row[_tmp] = cell;
                m_rows.Push(row);
            }
        }

        /// <summary>
        /// \par ends the paragraph. Inside a table it goes into the current cell, otherwise into
        /// the document, and the caller continues with the new paragraph that is returned.
        /// </summary>
        private ParagraphObj ParsePar(ParagraphObj currentParagraphObj, bool table)
        {
            if (table)
            {
                RTFTableCell cell = m_cells.Pop();
                cell.AddObject(this, currentParagraphObj);
                m_cells.Push(cell);
                currentParagraphObj = new ParagraphObj();
            }
            else
            {
                m_document.AddObject(currentParagraphObj);
                currentParagraphObj = new ParagraphObj();
            }
            return currentParagraphObj;
        }

        /// <summary>
        /// The pending paragraph is flushed before the shape so that document order is kept. A
        /// shape that failed to parse adds nothing.
        /// </summary>
        private ParagraphObj ParseShp(ParagraphObj currentParagraphObj, List<string> fontResources)
        {
            if (currentParagraphObj.TextList.Count > 0)
            {
                m_document.AddObject(currentParagraphObj);
                currentParagraphObj = new ParagraphObj();
            }
            RTFShape textbox = ReadShape(fontResources);
            if (textbox != null)
            {
                m_document.AddObject(textbox);
            }
            return currentParagraphObj;
        }

        /// <summary>
        /// Rebuilds the colour table from the colortbl text. For {\colortbl;\red255\green0\blue0;},
        /// removing the names leaves ;\255\0\0; and splitting on ';' gives an empty entry, which is
        /// skipped, and \255\0\0, whose last three numbers make Color(255, 0, 0). That colour is
        /// stored first and is what \cf1 refers to.
        /// </summary>
        private void ParseColortbl()
        {
            string[] colorTableEntries = ReadComment().Replace("red", "").Replace("green", "").Replace("blue", "").Split(';');
            foreach (string colorEntry in colorTableEntries)
            {
                if (string.IsNullOrEmpty(colorEntry.Trim()))
                    continue;
                string[] currentColor = colorEntry.Trim().Split('\\');
                // Only the last three backslash-separated numbers of an entry are used, in red,
                // green, blue order.
                Color _color = Color.FromArgb(int.Parse(currentColor[currentColor.Length - 3]), int.Parse(currentColor[currentColor.Length - 2]), int.Parse(currentColor[currentColor.Length - 1]));
                m_colorTable.Add(_color);
            }
        }

        /// <summary>
        /// Splits the fonttbl text into entries. Each '{' starts an entry that runs until a ';' or
        /// its matching '}', keeping nested braces, so {\f0\fswiss Arial;} yields \f0\fswiss Arial.
        /// Each entry goes through RtfUtil.RemoveFontComments before it is stored.
        /// </summary>
        private void ParseFonttbl()
        {
            StringBuilder currentFontEntry;
            List<string> currentFontTableList = new List<string>();
            int openBraceTracking = 0;
            string fontTableEntry = ReadComment();
            // Text shorter than two characters holds no entry, and scanning starts at index 1.
            if (fontTableEntry.Length < 2)
                return;
            for (int i = 1; i < fontTableEntry.Length; i++)
            {
                openBraceTracking = 0;
                if (fontTableEntry[i] == '{')
                {
                    currentFontEntry = new StringBuilder();
                    openBraceTracking++;
                    while (openBraceTracking > 0)
                    {
                        switch (fontTableEntry[++i])
                        {
                            case '{':
                                openBraceTracking++;
                                currentFontEntry.Append(fontTableEntry[i]);
                                break;
                            case '}':
                                openBraceTracking--;
                                currentFontEntry.Append(fontTableEntry[i]);
                                break;
                            // The ';' ends the entry at once, even with braces still open, and the
                            // ';' itself is not kept.
                            case ';':
                                openBraceTracking = -1;
                                break;
                            default:
                                currentFontEntry.Append(fontTableEntry[i]);
                                break;
                        }
                    }
                    currentFontTableList.Add(currentFontEntry.ToString());
                }
            }
            foreach (string s in currentFontTableList)
            {
                m_fontTable.Add(RtfUtil.RemoveFontComments(s));
            }
        }

        /// <summary>
        /// The helpers from ParseUlnone to ParseQl each set one formatting field on m_currentState
        /// and return false. Any of these words therefore ends \htmlrtf skipping, and the change
        /// lasts until the enclosing group closes.
        /// </summary>
        private bool ParseUlnone(bool skipText)
        {
            skipText = false;
            m_currentState.UnderlineIsActive = false;
            return skipText;
        }

        private bool ParseUl(bool skipText)
        {
            skipText = false;
            m_currentState.UnderlineIsActive = true;
            return skipText;
        }

        private bool ParseStrike(bool skipText)
        {
            skipText = false;
            m_currentState.StrikeIsActive = true;
            return skipText;
        }

        private bool ParseI0(bool skipText)
        {
            skipText = false;
            m_currentState.ItalicIsActive = false;
            return skipText;
        }

        private bool ParseI(bool skipText)
        {
            skipText = false;
            m_currentState.ItalicIsActive = true;
            return skipText;
        }

        private bool ParseB0(bool skipText)
        {
            skipText = false;
            m_currentState.BoldIsActive = false;
            return skipText;
        }

        private bool ParseQj(bool skipText)
        {
            skipText = false;
            m_currentState.ParaHorizontalAlignment = "justified";
            return skipText;
        }

        private bool ParseB(bool skipText)
        {
            skipText = false;
            m_currentState.BoldIsActive = true;
            return skipText;
        }

        private bool ParseQr(bool skipText)
        {
            skipText = false;
            m_currentState.ParaHorizontalAlignment = "right";
            return skipText;
        }

        private bool ParseQc(bool skipText)
        {
            skipText = false;
            m_currentState.ParaHorizontalAlignment = "center";
            return skipText;
        }

        private bool ParseQl(bool skipText)
        {
            skipText = false;
            m_currentState.ParaHorizontalAlignment = "left";
            return skipText;
        }

        private bool ParseRtlpar(bool skipText)
        {
            m_currentState.ParaRightToLeft = true;
            skipText = false;
            return skipText;
        }

        /// <summary>
        /// \pard resets every paragraph and character setting of the current state, which also ends
        /// skipping.
        /// </summary>
        private bool ParsePard(bool skipText)
        {
            m_currentState.ResetValues();
            skipText = false;
            return skipText;
        }

        /// <summary>
        /// Like ParsePar, \sectd ends the current paragraph, sending it into the current cell or
        /// into the document.
        /// </summary>
        private ParagraphObj ParseSectd(ParagraphObj currentParagraphObj, bool table)
        {
            if (table)
            {
                RTFTableCell cell = m_cells.Pop();
                cell.AddObject(this, currentParagraphObj);
                m_cells.Push(cell);
                currentParagraphObj = new ParagraphObj();
            }
            else
            {
                m_document.AddObject(currentParagraphObj);
                currentParagraphObj = new ParagraphObj();
            }
            return currentParagraphObj;
        }
		
        /// <summary>
        /// Copies paragraph formatting from m_currentState onto the paragraph before each text run,
        /// so the paragraph ends with the values in force at its last run. Alignment, list type,
        /// line spacing, indents, rule and bidi are overwritten each time. Spacing before and after
        /// are added only if absent, so a value set earlier by \sa or \sb is kept.
        /// </summary>
        private void SetCurrentParagraphAttributes (ParagraphObj currentParagraphObj) 
        {
            if ( !currentParagraphObj.Attributes.ContainsKey( "text-align" ) )
            {
                currentParagraphObj.Attributes.Add( "text-align", m_currentState.ParaHorizontalAlignment );
            }
            else
            {
                
                currentParagraphObj.Attributes[ "text-align" ] = m_currentState.ParaHorizontalAlignment;
            }
            // A list type is written only when the paragraph is marked by \pntext and a \pn group
            // has named the type.
            if ( m_currentState.ParaIsBulletedOrNumberred && !string.IsNullOrEmpty(m_currentState.ParaListType) )
            {
                if ( !currentParagraphObj.Attributes.ContainsKey( "list-type" ) )
                {
                    
                    currentParagraphObj.Attributes.Add( "list-type", m_currentState.ParaListType );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "list-type" ] = m_currentState.ParaListType;
                }
            }
            // Line spacing is divided by 240 and made positive, so 480 gives 2.
            if ( m_currentState.ParaLineSpacing != 0 )
            {
                if ( !(currentParagraphObj.Attributes.ContainsKey( "line-spacing" )) )
                {
					
                    currentParagraphObj.Attributes.Add( "line-spacing", Math.Abs(m_currentState.ParaLineSpacing / 240).ToString() );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "line-spacing" ] = Math.Abs(m_currentState.ParaLineSpacing / 240).ToString();
                }
            } 
            // The first-line indent is always written, even when zero, so 480 gives 480 / 240 * 16
            // = 32. Left and right margins use the same scale, but only when positive.
            if ( !(currentParagraphObj.Attributes.ContainsKey( "first-line-indent" )) )
            {
                currentParagraphObj.Attributes.Add( "first-line-indent", ( m_currentState.FirstLineIndent / 240 * 16 ).ToString() );
            }
            else
            {
                currentParagraphObj.Attributes["first-line-indent"] = (m_currentState.FirstLineIndent / 240 * 16).ToString();
            }
            if ( m_currentState.LeftIndent > 0 )
            {
                if ( !(currentParagraphObj.Attributes.ContainsKey( "margin-left" )) )
                {
					
                    currentParagraphObj.Attributes.Add( "margin-left", ( m_currentState.LeftIndent / 240 * 16 ).ToString() );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "margin-left" ] = ( m_currentState.LeftIndent / 240 * 16 ).ToString();
                }
            }
            if ( m_currentState.RightIndent > 0 )
            {
                if ( !(currentParagraphObj.Attributes.ContainsKey( "margin-right" )) )
                {
					
                    currentParagraphObj.Attributes.Add( "margin-right", ( m_currentState.RightIndent / 240 * 16 ).ToString() );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "margin-right" ] = ( m_currentState.RightIndent / 240 * 16 ).ToString();
                }
            }
            if ( m_currentState.ParaLineSpacingRule != "" )
            {
                if ( !(currentParagraphObj.Attributes.ContainsKey( "line-spacing-rule" )) )
                {
					
                    currentParagraphObj.Attributes.Add( "line-spacing-rule", m_currentState.ParaLineSpacingRule );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "line-spacing-rule" ] = m_currentState.ParaLineSpacingRule;
                }
            }
            if ( m_currentState.ParaRightToLeft == true )
            {
                if ( !(currentParagraphObj.Attributes.ContainsKey( "bidi" )) )
                {
                    
                    currentParagraphObj.Attributes.Add( "bidi", m_currentState.ParaRightToLeft.ToString() );
                }
                else
                {
                    
                    currentParagraphObj.Attributes[ "bidi" ] = m_currentState.ParaRightToLeft.ToString();
                }
            }
			// The spacing values from the state are written as they are, without the division by
			// 15 applied to \sa and \sb.
			if ( m_currentState.ParaSpacingBefore != 0 )
			{
				if ( !(currentParagraphObj.Attributes.ContainsKey( "spacing-before" )) )
                    currentParagraphObj.Attributes.Add( "spacing-before", m_currentState.ParaSpacingBefore.ToString() );
			}
			if ( m_currentState.ParaSpacingAfter != 0 )
			{
				if ( !(currentParagraphObj.Attributes.ContainsKey( "spacing-after" )) )
                    currentParagraphObj.Attributes.Add( "spacing-after", m_currentState.ParaSpacingAfter.ToString() );
			}

        }

        /// <summary>
        /// Builds a fresh attribute set from the given state for shape text. Unlike
        /// SetCurrentParagraphAttributes, it writes first-line-indent only when positive and has no
        /// spacing entries, because ReadTextFromShape adds those to the paragraph directly.
        /// </summary>
        private Dictionary<string, string> GetParagraphAttributes(RTFReaderState state)
        {
            Dictionary<string, string> paragraphAttrribs = new Dictionary<string,string>();
            paragraphAttrribs.Add( "text-align", state.ParaHorizontalAlignment );
            if ( state.ParaIsBulletedOrNumberred && !string.IsNullOrEmpty(state.ParaListType) )
            {
                paragraphAttrribs.Add( "list-type", state.ParaListType );
                
            }
            if ( state.ParaLineSpacing != 0 )
            {
                paragraphAttrribs.Add( "line-spacing", Math.Abs(state.ParaLineSpacing / 240).ToString() );
            }
            if ( state.FirstLineIndent > 0 )
            {
                paragraphAttrribs.Add( "first-line-indent", ( state.FirstLineIndent / 240 * 16 ).ToString() );
            }
            if ( state.LeftIndent > 0 )
            {
                paragraphAttrribs.Add( "margin-left", ( state.LeftIndent / 240 * 16 ).ToString() );
            }
            if ( state.RightIndent > 0 )
            {
                paragraphAttrribs.Add( "margin-right", ( state.RightIndent / 240 * 16 ).ToString() );
            }
            if ( state.ParaLineSpacingRule != "" )
            {
                paragraphAttrribs.Add( "line-spacing-rule", state.ParaLineSpacingRule );
            }
            if ( state.ParaRightToLeft == true )
            {
                paragraphAttrribs.Add( "bidi", state.ParaRightToLeft.ToString() );
            }

            return paragraphAttrribs;
        }

        /// <summary>
        /// Text attributes for the current state, with the text colour taken as colour N from the
        /// 1-based table with the alpha pair removed, or auto for 0 or an out-of-range index.
        /// </summary>
        private Dictionary<string, string> GetCurrentTextAttributes(List<string> fontResources)
        {
            string fontColor = (m_currentState.ColorFont <= 0 || m_colorTable.Count < m_currentState.ColorFont) ? "auto" : m_colorTable[m_currentState.ColorFont - 1].Name.Substring(2);
            return GetTextAttributes(this.m_currentState, fontResources, fontColor);
        }

        /// <summary>
        /// The same lookup as GetCurrentTextAttributes, for a state passed in, such as the private
        /// state of ReadTextFromShape.
        /// </summary>
        private Dictionary<string, string> GetTextAttributes(RTFReaderState current, List<string> fontResources)
        {
            string fontColor = (current.ColorFont <= 0 || m_colorTable.Count < current.ColorFont) ? "auto" : m_colorTable[current.ColorFont - 1].Name.Substring(2);
            return GetTextAttributes(current, fontResources, fontColor);
        }

        /// <summary>
        /// Builds the eight text attributes for a run and registers the run's font key in
        /// fontResources. The highlight colour follows the same 1-based colour rule. Font size is
        /// FontSize * 2 / 3, so \fs24 gives 16.
        /// </summary>
        private Dictionary<string,string> GetTextAttributes(RTFReaderState current, List<string> fontResources, string fontColor)
        {
            
            string highlightColor = (current.HighlightFont <= 0 || m_colorTable.Count < current.HighlightFont) ? "auto" : m_colorTable[current.HighlightFont - 1].Name.Substring(2);
            string fontSize = ((float)(current.FontSize * 2) / 3).ToString();
            // The font name comes from m_fontTable by FontId, so text before the fonttbl group, or
            // with an unknown id, relies on RtfUtil's fallback.
            string fontName = RtfUtil.GetFontNameFromId(current.FontId, m_fontTable);
            Dictionary<string, string> _textAttrs = new Dictionary<string, string>
                () {
                    { "bold", current.BoldIsActive.ToString () },
                    { "italic", current.ItalicIsActive.ToString () },
                    { "underline", current.UnderlineIsActive.ToString () },
                    { "strike", current.StrikeIsActive.ToString () },
                    { "font-color", fontColor },
                    { "highlight-color", highlightColor },
                    { "font-size", fontSize },
                    { "font-name", fontName }
                };
            // The key uses the font name for both name arguments plus the bold and italic flags,
            // so each font and style combination is listed once.
            string fontResString = TextObj.MakeKey( fontName, fontName, current.BoldIsActive, current.ItalicIsActive, 1, 1 ).ToString();
            if ( !( fontResources.Contains( fontResString ) ) )
            {
                fontResources.Add( fontResString );
            }
            // RtfUtil.AddHrefAttribute receives the state, which carries CurrentLink, and the
            // document, so a run inside a hyperlink field can carry its target.
            RtfUtil.AddHrefAttribute(_textAttrs, current, m_document);
            
            return _textAttrs;
        }
        /// <summary>
        /// This methods return conversion for the special charecter
        /// </summary>
        /// <param name="ctrlWord"></param>
        /// <returns>Return convetion character </returns>
        public string SpecialCharacter(string ctrlWord)
        {
            // Both \lquote and \rquote become a plain apostrophe. \' reads and decodes the hex
            // bytes that follow, and escaped backslash and braces become the literal character.
            if ( ctrlWord.Equals( "lquote" ) )
                return '\''.ToString();
            if ( ctrlWord.Equals( "rquote" ) )
                return '\''.ToString();
            if ( ctrlWord.Equals( "'" ) )
                return ReadHexString();
            if ( ctrlWord.Equals( "\\" ) )
                return '\\'.ToString();
            if ( ctrlWord.Equals( "}" ) )
                return '}'.ToString();
            if ( ctrlWord.Equals( "{" ) )
                return '{'.ToString();
            // "\0" marks a word with no text of its own, and ReadDocument drops it.
            return '\0'.ToString();
        }

        /// <summary>
        /// This functionis used to read a comment
        /// </summary>
        /// <returns>Return string comment after reading the comment</returns>
        public string ReadComment()
        {
            // Returns the raw text of the rest of the current group, control words included, and
            // leaves the stream on the group's closing '}'. Callers can inspect the text or simply
            // discard a destination. Nested braces are counted, so inner groups are included.
            int b = m_stm.ReadByte();

            StringBuilder sb = new StringBuilder();

            string ctlWord = null;
            int subGroupCount = 0;
            if ( b == '}' )
                subGroupCount--;
            m_stm.Seek( -1, SeekOrigin.Current );
            // The loop ends at the '}' that takes the depth below zero, or at the end of the
            // stream.
            while ( b != '}' || subGroupCount > -1 )
            {
                if ( b == -1 )
                    break;
                sb.Append( (char)b );
                b = m_stm.ReadByte();
                if ( b == '{' )
                    subGroupCount++;
                if ( b == '}' )
                    subGroupCount--;
                if ( b == '\\' )
                {
                    ctlWord = RtfUtil.ReadControlWord( m_stm );
                    // \binN, \binfsxnN and \binsxnN skip N raw bytes plus one, so binary data is
                    // neither scanned for braces nor added to the text. For any other word the
                    // stream steps back by the word's length, so its letters are appended as text.
                    if ( ctlWord.StartsWith( "binfsxn" ) )
                        m_stm.Seek( Int32.Parse( ctlWord.Substring( "binfsxn".Length ) ) + 1, SeekOrigin.Current );
                    else if ( ctlWord.StartsWith( "binsxn" ) )
                        m_stm.Seek( Int32.Parse( ctlWord.Substring( "binsxn".Length ) ) + 1, SeekOrigin.Current );
                    else if ( ctlWord.StartsWith( "bin" ) )
                        m_stm.Seek( Int32.Parse( ctlWord.Substring( "bin".Length ) ) + 1, SeekOrigin.Current );
                    else
                        m_stm.Seek( (ctlWord.Length * -1), SeekOrigin.Current );
                }
            }
            // Steps back onto the closing brace so that the caller's own brace handling sees it.
            m_stm.Seek( -1, SeekOrigin.Current );
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the attributes for a cell being added. A horizontally merged cell clones those
        /// last given to an unmerged cell. A vertically merged cell clones the attributes of the
        /// last cell in the top table's last row. Otherwise the row definition at the closed-cell
        /// index is used and remembered, and without one an empty BaseObj is returned.
        /// </summary>
        internal BaseObj GetCellAttributes (RTFTableCell cell)
        {
            BaseObj _attrs;
            if ( cell.IsHMerged )
            {
                _attrs = m_lastLeftCellAttributes.Clone () as BaseObj;
            }
            else if ( cell.IsVMerged  )
            {
                RTFTable table = m_tables.Peek ();
                RTFTableRow row = table[ table.RowCount - 1 ] as RTFTableRow;
                _attrs = ( row [ row.CellCount - 1 ] as RTFTableCell ).Attributes.Clone () as BaseObj;
            }
            else if ( m_cellAttributesOfCurrentRow.Count > m_cellNo[ m_cellNo.Count - 1 ] )
            {
                // The defined attribute set is returned itself, not a clone, and it is remembered
                // for any horizontally merged cells that follow.
                _attrs = m_cellAttributesOfCurrentRow[ m_cellNo[ m_cellNo.Count - 1 ] ];
                m_lastLeftCellAttributes = _attrs;
            }
            else
            {
                _attrs = new BaseObj();
            }

            return _attrs;
        }
        #endregion

        #endregion
    }
}
