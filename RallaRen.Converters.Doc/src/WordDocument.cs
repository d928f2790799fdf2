/*
 * Loads a binary Word document and converts it into a flow document by way of an in-memory Open
 * XML package. The stream constructor builds a DocContext, then reads the style sheet, list and
 * numbering data and the font table from the table stream at offsets held in the FIB.
 * ParseDoc(Stream, Stream) must come after that: it creates the package, lets DocParser build the
 * body, adds style and numbering parts from the parsed data, and hands the package to the Open XML
 * flow-document converter, which writes to the output stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2013.Word;
using RallaRen.LayoutEngine;
using RallaRen.Converters;
using RallaRen;


namespace RallaRen
{
    internal struct TC80
    {
        public Byte horzMerge;
        public Converters.Doc.Constants.TextFlow textFlow;
        public Converters.Doc.Constants.VerticalMergeFlag vertMerge;
        public Converters.Doc.Constants.CellWidthType ftsWidth;
        public bool fFitText;
        public bool fNoWrap;
        public bool fHideMark;
        public Int16 wWidth;
    }

    /// <summary>
    /// Underline kinds keyed by the byte values stored in the binary format.
    /// </summary>
    internal enum UnderlineValuesWord97
    {
        None = 0x00,
        Single = 0x01,
        Word = 0x02,
        Double = 0x03,
        Dotted = 0x04,
        Hidden = 0x05,
        Thick = 0x06,
        Dash = 0x07,
        DotNotUsed = 0x08,
        DotDash = 0x09,
        DotDotDash = 0x0A,
        Wave = 0x0B,
    }

    internal class WordDocument
    {
        // External accesible structures
        private DocContext m_docContext;
        private DocParser m_docParser;
        private StyleSheet m_styles;
        private WordprocessingDocument m_document;
        private ListConverter m_lists;
        private NumList m_numList;
        private List<Font> m_fontTable;
        public WordprocessingDocument Document
        {
            get
            {
                return m_document;
            }
        }

        public DocContext DocumentContext
        {
            get
            {
                return m_docContext;
            }
        }

        public List<Font> FontTable
        {
            get
            {
                return m_fontTable;
            }
        }

        public StyleSheet StylesList
        {
            get
            {
                return m_styles;
            }
        }

        public NumList NumList
        {
            get
            {
                return m_numList;
            }
        }

        public ListConverter Lists
        {
            get
            {
                return m_lists;
            }
        }

        public StyleSheet Styles
        {
            get
            {
                return m_styles;
            }
        }

        /// <summary>
        /// Leaves every field null; Document stays null until ParseDoc(Stream, Stream) runs.
        /// </summary>
        public WordDocument()
        { }

        public WordDocument(Stream inStm, bool noMoreInUse)
        {

            CompoundFileReader cfReader = new CompoundFileReader(inStm);
            // read compound file tables, but not streams

        }

        public WordDocument(Stream inStm)
        {
            m_docContext = DocContext.CreateDocContext(inStm);
            ParseDoc();
        }

        private void ParseDoc()
        {
            // StyleSheet receives this instance, so m_docContext must already be set when this
            // runs.
            m_styles = new StyleSheet(this);
            // lists:
            m_lists = new ListConverter(m_docContext.FIB, m_docContext.TableStream);
            m_numList = new NumList(m_docContext.FIB, m_docContext.TableStream);
            m_fontTable = ParseFontTable(m_docContext.TableStream, m_docContext.FIB.fcSttbfFfn, m_docContext.FIB.lcbSttbfFfn);

        }
        public void ParseDoc(Stream inStream, Stream outStream)
        {
            Stream tmpStr = new MemoryStream();


            // The package lives only in tmpStr; it is never copied to the caller and is only
            // passed to the flow converter.
            m_document = WordprocessingDocument.Create(tmpStr, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);

            MainDocumentPart mainPart = m_document.AddMainDocumentPart();
            mainPart.Document = new Document();

            m_docParser = new DocParser(this);
            mainPart.Document.Body = m_docParser.Parse();

            StyleDefinitionsPart styleDefinitionsPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            Styles styles = m_styles.ParseStyles();
            styleDefinitionsPart.Styles = styles;

            NumberingDefinitionsPart numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
            var numbering = m_lists.ConvertLists(this);
            numberingPart.Numbering = numbering;

            DocXToFlowDocument.ConvertWordprocessingDocument(m_document, outStream);
        }

        /// <summary>
        /// Returns one Font per table entry and stops early rather than read past fc + lcb or the
        /// end of the stream; an lcb of zero gives an empty list.
        /// </summary>
        private List<Font> ParseFontTable(InternalFileStream tableStream, uint fc, uint lcb)
        {
            List<Font> fonts = new List<Font>(10);
            bool fExtendable = false;

            if (lcb > 0)
            // Does a font table exist
            {
                tableStream.Seek(fc, SeekOrigin.Begin);
                InternalFileReader freader = new InternalFileReader(tableStream);
                // A leading 0xFFFF marks two-byte characters with the count following it;
                // otherwise the reader is rewound so those same two bytes are read as the count.
                if (freader.ReadUInt16() == 0xFFFF)   // means extended version EN: The string table has extended length.
                {
                    fExtendable = true;
                }
                else
                {
                    fExtendable = false; freader.BaseStream.Seek(fc, SeekOrigin.Begin);
                }
                long begin = freader.BaseStream.Position;
                ushort cData = freader.ReadUInt16();
                int cDataInt = 0;
                if (cData != 0xFFFF)
                {
                    cDataInt = cData;
                }
                else
                {
                    freader.BaseStream.Seek(fc + begin, SeekOrigin.Begin);
                    cDataInt = freader.ReadInt32();
                }
                // disregard the next array of offsets
                ushort cbExtra = freader.ReadUInt16();
                long tableEnd = Math.Min((long)fc + lcb, tableStream.Length);
                for (int i = 0; i < cDataInt; i++)
                {
                    // Worked example: with fc 1000 and lcb 200 the table ends at 1200, so an entry
                    // starting at 1190 with 20 bytes of data would end at 1210 and stops the loop.
                    if (freader.BaseStream.Position >= tableEnd)
                        break;
                    int lenData = 0;
                    // In the extended form the stored length counts characters, so 10 characters
                    // mean 20 bytes; otherwise a single byte gives the byte length.
                    if (fExtendable)
                        lenData = freader.ReadUInt16() * 2;
                    else
                        lenData = freader.ReadByte();
                    long position = freader.BaseStream.Position;
                    if (position + lenData > tableEnd)
                        break;
                    Font font = FontParser.ParseFont(freader, lenData);
                    fonts.Add(font);
                    // Seeking to the computed end keeps the next entry's position independent of
                    // how many bytes ParseFont consumed.
                    freader.BaseStream.Seek(position + lenData, SeekOrigin.Begin);
                    // Skips the cbExtra bytes that trail each entry.
                    freader.ReadBytes(cbExtra);
                }
                
            }
            return fonts;
        }
    } // eof
}
