/*
 * Turns the decoded text of a binary Word document into an OpenXml Body, walking character
 * positions from zero up to the FIB text length and emitting tables, paragraphs, runs, bookmarks,
 * field characters, pictures and drawings. Parse decides at each position whether a table or a
 * paragraph starts. Tables go to a TableParser that holds this parser. Paragraphs are cut at their
 * end mark, split into runs by character property ranges and then by bookmark positions, and their
 * characters are sorted by ParseText into text, breaks, tabs, field parts and images. Character
 * positions index the decoded Text list, and the piece table maps them to the file positions that
 * property lookups work in. Field handling keeps counters and flags in instance fields (runs to
 * skip, open field begin and separator, pending text, data stream position) that carry from one
 * run and paragraph to the next, so paragraphs have to be parsed in document order on one
 * instance.
 */
namespace RallaRen
{
    using RallaRen.OfficeBinaryRecords;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Wordprocessing;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
    using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
    using Text = DocumentFormat.OpenXml.Wordprocessing.Text;


    /// <summary>
    /// Holds one WordDocument and the parsing state for it; TableParser and ShapeConverter receive
    /// this instance, which exposes the document and the table parser through its properties.
    /// </summary>
    internal class DocParser
    {
        #region PRIVATE_DATA

        private WordDocument m_wordDocument;
        private TableParser m_tableParser;

        /// <summary>
        /// Text element still being filled; characters are added to it until a break, tab, drawing
        /// or the end of ParseText writes it into a run, and it carries over into a later run when
        /// ParseText returns early at a field mark.
        /// </summary>
        private DocumentFormat.OpenXml.Wordprocessing.Text m_currentText;
        /// <summary>
        /// Number of coming ParseRun calls to drop, set by ProcessField for fields it does not turn
        /// into elements; each dropped call decrements it, and zero or below means runs are
        /// emitted.
        /// </summary>
        private short m_skipRuns;
        /// <summary>
        /// Set while inside the quoted argument of an ADDIN BA field; ParseRun drops every run
        /// until a chunk with exactly one double quote clears it.
        /// </summary>
        private bool m_insideADDINfield;

        /// <summary>
        /// Data stream position passed by reference to every PictureConverter, so the value left by
        /// one picture is the starting value for the next.
        /// </summary>
        private long stream_position;


        /// <summary>
        /// Shared by every drawing conversion; ProcessFloating changes its inline flag and current
        /// shape address before each use.
        /// </summary>
        private ShapeConverter m_shapeConverter;
        /// <summary>
        /// Set when a link field's begin mark has been written and cleared with the separator flag
        /// at its end mark; separators and end marks only produce FieldChar elements while it is
        /// set.
        /// </summary>
        private bool m_fieldBeginOpened;
        /// <summary>
        /// Set once that field's separator is written; while begin is set and this is not,
        /// characters are collected as field instruction text rather than visible text.
        /// </summary>
        private bool m_fieldSeparatorOpened;

        #endregion PRIVATE_DATA

        #region PUBLIC_FUNCTIONS

        public DocParser(WordDocument doc)
        {
            m_wordDocument = doc;
            // Both helpers receive this instance; the shape converter also needs the document's
            // main part to exist already.
            m_tableParser = new TableParser(this);
            m_shapeConverter = new ShapeConverter(true, m_wordDocument.Document.MainDocumentPart, this);
        }

        public Body Parse()
        {
            Logger.Debug("Parsing Body Element");
            Body body = new Body();
            // The first PAPX of the first FKP is stored as the last-seen paragraph properties
            // before any lookup, so PapxFkpsMap must hold at least one entry with at least one
            // PAPX.
            m_wordDocument.DocumentContext.LastPapx = m_wordDocument.DocumentContext.PapxFkpsMap[0].m_grppapx[0];
            int cp = 0;
            while (cp < m_wordDocument.DocumentContext.FIB.ccpText)//If the character position is equal to CcpText value it indicates end of the document. This is the test case for valid DOC
            {
                // The piece table maps cp to its file position, which is what the PAPX lookup
                // works in.
                int fileCharacterPos = m_wordDocument.DocumentContext.GetPieceTable.m_fileCharacterPositions[cp];
                ParagraphPropertyExceptions papx = m_wordDocument.DocumentContext.FindValidPapx(fileCharacterPos);

                // The paragraph properties at this position decide the branch: a paragraph marked
                // as in a table hands control to the table parser, which reads the table and moves
                // cp past it, with m_iTap passed as the nesting depth.
                TableInfo ti = new TableInfo(papx);
                if (ti.m_fInTable)
                {
                    DocumentFormat.OpenXml.Wordprocessing.Table table = new DocumentFormat.OpenXml.Wordprocessing.Table();
                    table = m_tableParser.ParseTable(ref cp, ti.m_iTap, 0);
                    body.Append(table);
                    // A null table ends parsing at once, so the body returned holds what was built
                    // so far and no final section properties.
                    if (table == null)
                    {
                        return body;
                    }
                }
                else
                {
                    // Consumes one paragraph including its end mark and advances cp.
                    this.ParseParagraph(body, ref cp);
                }
            }

            // When the last character position in the section plex lies past where the text loop
            // stopped, the last section's properties become the body's final sectPr; for example,
            // the loop stops at 100 and the plex's last entry is 101, so a sectPr is added.
            OfficeDrawingPlex SectionPlex = m_wordDocument.DocumentContext.SectionPlex;
            if (SectionPlex.CharacterPositionAt(SectionPlex.GetElementCount() - 1) > cp)
            {
                AppendLastSectionPropertiesTag(body);
            }

            return body;
        }

        private void AppendLastSectionPropertiesTag(OpenXmlElement body)
        {
            OfficeDrawingPlex SectionPlex = m_wordDocument.DocumentContext.SectionPlex;
            // The section at the plex's last CP supplies the properties; nothing is appended when
            // no exceptions are found there or parsing yields none.
            int lastCp = SectionPlex.CharacterPositionAt(SectionPlex.GetElementCount() - 1);

            SectionPropertyExceptions hcpx = m_wordDocument.DocumentContext.GetSectionPropertyExceptions(lastCp);

            SectionProperties spec = null;
            if (hcpx != null)
            {
                spec = hcpx.ParseSectionProperties();
            }

            if (spec != null)
                body.AppendChild(spec);
        }

        public void ParseParagraph(OpenXmlElement parent, ref int cp)
        {
            Logger.Debug("Parsing Paragraph Element");
            // Parse the paragraph until a 0x0d, 0x07, or (if there is one, 0x0c) is found
            int cpParaStart = cp;
            // Scans forward from cp to the paragraph's end mark: a carriage return, a cell mark,
            // or a page-break byte that ends a section; a page break that does not end a section
            // does not stop the scan.
            int cpLast = m_wordDocument.DocumentContext.Text.Count - 1;
            while (cpParaStart <= cpLast
                && m_wordDocument.DocumentContext.Text[cpParaStart] != '\r'
                && m_wordDocument.DocumentContext.Text[cpParaStart] != AsciiCode.CellMark
                && !(m_wordDocument.DocumentContext.Text[cpParaStart] == AsciiCode.ByteBreak
                    && m_wordDocument.DocumentContext.IsSectionEnd(cpParaStart)))
            {
                cpParaStart++;
            }

            // With no end mark before the text runs out, cp is moved past the end so the caller's
            // loop stops, and no paragraph is written.
            if (cpParaStart > cpLast)
            {
                cp = cpParaStart;
                return;
            }


            Paragraph para;
            if (m_wordDocument.DocumentContext.Text[cpParaStart] == AsciiCode.CellMark
                || AsciiCode.IsParagraphSeparator(m_wordDocument.DocumentContext.Text[cpParaStart]))
            {

                // Whether the mark closes a section is read before stepping past it, and
                // cpParaStart then points one past the mark so the mark belongs to the paragraph's
                // range; two characters followed by a carriage return at cp 0 give the range 0 to
                // 3.
                bool isSectionElement = m_wordDocument.DocumentContext.IsSectionEnd(cpParaStart);
                cpParaStart++;

                // This overload moves cp to the end of that range, which is how the outer loop
                // advances.
                para = this.ParseParagraph(ref cp, cpParaStart, isSectionElement);

            }
            else
            {
                // An end mark that is neither a cell mark nor a paragraph separator yields an
                // empty Paragraph.
                para = new Paragraph();
            }
            //Appending the paragraph to the body
            if (para != null)
            {
                // A null result, from an empty range, adds nothing.
                parent.Append(para);
            }
        }

        public Paragraph ParseParagraph(ref int cpParaStart, int cpParaEnd, bool isSectionEnd)
        {
            // An empty or reversed range gives null and leaves cpParaStart unchanged.
            if (cpParaStart >= cpParaEnd)
            {
                return null;
            }

            Paragraph para = new Paragraph();

            // paraCurrent is the CP of the next character to emit; ParseRun advances it by each
            // chunk's length, and bookmark and field lookups use it.
            int paraCurrent = cpParaStart;

            // The bounds are converted to file positions because PAPX and CHPX lookups and
            // piece-table reads work in file positions.
            int fileCpParaStart = m_wordDocument.DocumentContext.GetPieceTable.m_fileCharacterPositions[cpParaStart];
            int fileCpParaEnd = m_wordDocument.DocumentContext.GetPieceTable.m_fileCharacterPositions[cpParaEnd];

            var papx = m_wordDocument.DocumentContext.FindValidPapx(fileCpParaStart);

            // One CHPX per formatting range overlapping the paragraph, with their start positions;
            // the paragraph's end position is added so range i has its upper bound in positions[i
            // + 1].
            List<CharacterPropertyExceptions> chpxs = m_wordDocument.DocumentContext.GetCharacterPropertyExceptions(fileCpParaStart, fileCpParaEnd);
            List<int> positions = m_wordDocument.DocumentContext.GetFileCharacterPositions(fileCpParaStart, fileCpParaEnd);
            positions.Add(fileCpParaEnd);

            try
            {
                // The last CHPX covers the paragraph mark and is passed with the PAPX to build the
                // paragraph properties; an empty list makes this index throw, which is caught
                // below.
                CharacterPropertyExceptions hcpx = chpxs[chpxs.Count - 1];

                SectionPropertyExceptions secx = null;

                // Section properties are looked up at the end CP only for a paragraph that ends a
                // section, and are then passed along with the paragraph properties.
                if (isSectionEnd)
                {
                    secx = m_wordDocument.DocumentContext.GetSectionPropertyExceptions(cpParaEnd);
                }

                ParagraphProperties spec = papx.ParseParagraphProperties(m_wordDocument.Styles, hcpx, m_wordDocument, secx);

                // Properties are attached only when parsing produced a child, so a paragraph with
                // nothing to set gets no empty pPr.
                if (spec.HasChildren)
                {
                    para.Append(spec);
                }
            }
            catch (Exception e)
            {
                // Any failure while building properties is reported and parsing goes on, leaving
                // the paragraph without properties but still with its runs.
                ErrorHandler.ReportError(new Exception("Invalid Paragraph properties.", e));
            }

            // With several formatting ranges, each range's characters are read from the piece
            // table by file position, and the first start and last end are clamped to the
            // paragraph because a CHPX can begin before it or reach past it; ranges starting at 90
            // and 110 with the paragraph spanning 100 to 130 give chunks 100 to 110 and 110 to
            // 130.
            if (chpxs.Count > 1)
            {
                for (int i = 0; i < chpxs.Count; i++)
                {
                    int startCP = positions[i];
                    int endCP = positions[i + 1];

                    if (i == 0 && startCP < fileCpParaStart)
                    {
                        startCP = fileCpParaStart;
                    }
                    if (i == chpxs.Count - 1 && endCP > fileCpParaEnd)
                    {
                        endCP = fileCpParaEnd;
                    }

                    var charText = m_wordDocument.DocumentContext.GetPieceTable.GetChars(startCP, endCP, m_wordDocument.DocumentContext.WordDocumentStream);
                    CharacterPropertyExceptions currentPropertyException = chpxs[i];
                    ParseRunsAndBookmarks(para, ref paraCurrent, charText, currentPropertyException);
                }

            }
            else if (chpxs.Count == 1)
            {
                // A single range covers the whole paragraph, so its characters are taken straight
                // from the decoded text by CP.
                int charCount = cpParaEnd - cpParaStart;
                List<char> charText = m_wordDocument.DocumentContext.Text.GetRange(cpParaStart, charCount);
                CharacterPropertyExceptions currentPropertyException = chpxs[0];
                ParseRunsAndBookmarks(para, ref paraCurrent, charText, currentPropertyException);
            }


            // Hands the end of the range back to the caller as the new cp.
            cpParaStart = cpParaEnd;
            return para;
        }

        private void ParseRunsAndBookmarks(Paragraph para, ref int cp, List<char> chars, CharacterPropertyExceptions chpx)
        {
            // Positions inside this chunk where a bookmark starts or ends become split points, so
            // each bookmark lands between runs at its exact character.
            var bookmarkIndices = GetIndexesForBookmarks(chars, cp);

            var splitChars = SplitCharList(chars, bookmarkIndices);

            if (bookmarkIndices.Count > 0)
            {
                splitChars = SplitCharList(chars, bookmarkIndices);

                // Each piece first emits the bookmarks at the CP it starts at, then its run, and
                // ParseRun advances cp for the next piece; a six-character chunk at CP 10 with a
                // bookmark at CP 12 gives pieces of two and four characters, with bookmarks sought
                // at 10 and then 12.
                for (int i = 0; i < splitChars.Count; i++)
                {
                    HandleBookmarks(para, cp);
                    Run run = ParseRun(splitChars[i], chpx, ref cp);
                    if (run != null)
                    {
                        para.Append(run);
                    }
                }
            }
            else
            {
                Run run = ParseRun(chars, chpx, ref cp);
                if (run != null)
                {
                    para.Append(run);
                }
            }
        }

        private List<int> GetIndexesForBookmarks(List<char> chars, int initialCp)
        {
            List<int> splitIndices = new List<int> { };

            // Walks the chunk one character at a time from initialCp, recording the index of each
            // character whose CP appears in the start or the end plex, so indexes come out
            // ascending.
            int cp = initialCp;

            for (int i = 0; i < chars.Count; i++)
            {
                if (m_wordDocument.DocumentContext.BookmarkStartPlex.ContainsCharacterPosition(cp)
                    || m_wordDocument.DocumentContext.BookmarkEndPlex.ContainsCharacterPosition(cp))
                {
                    splitIndices.Add(i);
                }

                cp += 1;
            }

            return splitIndices;
        }

        private List<List<char>> SplitCharList(List<char> chars, List<int> splitIndices)
        {
            // Cuts the list before each split index: indexes 2 and 5 in eight characters give
            // pieces 0-2, 2-5 and 5-8. A zero-length cut, from index 0 or a repeated index, is
            // skipped, and the tail from the last index is always added, so with no indexes the
            // whole list comes back as one piece.
            List<List<char>> splitList = new List<List<char>> { };
            int processed = 0;
            for (int i = 0; i < splitIndices.Count; i++)
            {
                var len = splitIndices[i] - processed;
                if (len > 0)
                    splitList.Add(chars.GetRange(processed, len));
                processed += len;
            }
            splitList.Add(chars.GetRange(processed, chars.Count - processed));
            return splitList;
        }

        private void HandleBookmarks(Paragraph para, int cp)
        {
            OfficeDrawingPlex bookmarkStartPlex = m_wordDocument.DocumentContext.BookmarkStartPlex;
            OfficeDrawingPlex bookmarkEndPlex = m_wordDocument.DocumentContext.BookmarkEndPlex;

            // Without either plex no bookmarks are written.
            if (bookmarkStartPlex == null || bookmarkEndPlex == null)
            {
                return;
            }

            // Collects the plex indexes of every start and every end at this CP.
            List<int> startMarks = bookmarkStartPlex.FindAllIndexesFor(cp);
            List<int> endMarks = bookmarkEndPlex.FindAllIndexesFor(cp);

            // Starts are emitted first, then ends, so a bookmark never closes before it opens at
            // the same spot. Start and end plex indexes at one spot name different bookmarks.
            HashSet<int> startsOnly = new HashSet<int>(startMarks);
            HashSet<int> endsOnly = new HashSet<int>(endMarks);

            // both holds start indexes that also appear among the end indexes and startsOnly keeps
            // the rest, so the two start loops together write every start; endsOnly keeps every
            // end index.
            HashSet<int> both = new HashSet<int>(startsOnly);
            both.IntersectWith(endsOnly);
            startsOnly.ExceptWith(both);


            foreach (int startOnly in startsOnly)
            {
                // Starts whose descriptor cannot be read are left out.
                BookmarkStart bookmarkStart = GetOpenXmlBookmarkStart(bookmarkStartPlex, startOnly);

                if (bookmarkStart != null)
                    para.Append(bookmarkStart);
            }

            foreach (int bothElem in both)
            {
                BookmarkStart bookmarkStart = GetOpenXmlBookmarkStart(bookmarkStartPlex, bothElem);
                if (bookmarkStart != null)
                    para.Append(bookmarkStart);
            }

            foreach (int endOnly in endsOnly)
            {
                // A start's Id is its ibkl, which is the index in the end plex, so an end's Id is
                // its own end plex index.
                BookmarkEnd bookmarkEnd = new BookmarkEnd() { Id = endOnly.ToString() };

                if (bookmarkEnd != null)
                    para.Append(bookmarkEnd);
            }
        }

        /// <summary>
        /// Creates a bookmark start for the descriptor at the given plex index
        /// </summary>
        /// <param name="bookmarkStartPlex"> OfficeDrawing plex instance</param>
        /// <param name="idx">The plex index</param>
        /// <returns> BookmarkStart</returns>
        private BookmarkStart GetOpenXmlBookmarkStart(OfficeDrawingPlex bookmarkStartPlex, int idx)
        {
            // The start plex element at idx is cast to its descriptor; a null element gives a null
            // start.
            var bookmarkFirst = (BookmarkFirstDescriptor)bookmarkStartPlex.ElementAt(idx);
            BookmarkStart bookmarkStart = NewBookmarkStart(bookmarkFirst);
            if (bookmarkStart != null)
            {
                // The name table is ordered like the start plex.
                bookmarkStart.Name = m_wordDocument.DocumentContext.BookmarkNames.Strings[idx];
            }
            return bookmarkStart;
        }

        /// <summary>
        /// Creates new BookmarkStart element
        /// </summary>
        /// <param name="firstPlexElement"> BookmarkFirstDescriptor instance</param>
        /// <returns> BookmarkStart</returns>
        private BookmarkStart NewBookmarkStart(BookmarkFirstDescriptor firstPlexElement)
        {
            // A missing descriptor gives null so callers can leave the start out.
            if (firstPlexElement == null)
            {
                return null;
            }

            // The bookmark Id uses ibkl. The name is set by the caller from the start plex index.
            return new BookmarkStart()
            {
                Id = firstPlexElement.ibkl.ToString()
            };
        }


        /// <summary>
        /// Creates a bookmark end for the descriptor at the given plex index
        /// </summary>
        /// <param name="bookmarkStartPlex"> OfficeDrawing plex instance</param>
        /// <param name="idx">The plex index</param>
        /// <returns> BookmarkEnd</returns>
        private BookmarkEnd GetOpenXmlBookmarkEnd(OfficeDrawingPlex bookmarkStartPlex, int idx)
        {
            // Builds an end carrying the same ibkl Id as the start built from the descriptor at
            // this index, so the two pair up by Id.
            var bookmarkFirst = (BookmarkFirstDescriptor)bookmarkStartPlex.ElementAt(idx);
            return NewBookmarkEnd(bookmarkFirst);
        }

        /// <summary>
        /// Creates new BookmarkEnd element
        /// </summary>
        /// <param name="firstPlexElement"> BookmarkFirstDescriptor instance</param>
        /// <returns> BookmarkEnd</returns>
        private BookmarkEnd NewBookmarkEnd(BookmarkFirstDescriptor firstPlexElement)
        {
            if (firstPlexElement == null)
            {
                return null;
            }

            var bkEnd = new BookmarkEnd();
            bkEnd.Id = firstPlexElement.ibkl.ToString();
            return bkEnd;
        }

        /// <summary>
        /// This method parses the text content of a Word document.
        /// </summary>
        /// <param name="text">List Of character.</param>
        /// <param name="chpx">Character property exceptions.</param>
        /// <param name="cp">Character position</param>
        /// <returns>A Run containing the specified Text.</returns>
        private Run ParseRun(List<char> text, CharacterPropertyExceptions chpx, ref int cp)
        {
            // The joined text is searched for the ADDIN BA marker, and its double quotes are
            // counted to see where that field's quoted argument opens and closes.
            string str = new string(text.ToArray());
            int commaCount = str.Count(f => f == '"');
            Run run = null;
            // A run is built only when no skips are pending, the chunk has characters and no ADDIN
            // BA argument is open; run properties come from the chunk's CHPX before the text is
            // parsed into the run.
            if (m_skipRuns <= 0 && text.Count > 0 && !m_insideADDINfield)
            {
                run = new Run();
                RunProperties runProperties = chpx.ParseRunProperties(m_wordDocument.Styles, m_wordDocument);
                if (runProperties != null)
                {
                    run.Append(runProperties);
                }
                ParseText(run, text, chpx, ref cp);
            }
            else
            {
                //To skip the row or table in ADDIN BA field until the paranthesis is closed
                if (str.Contains("ADDIN BA \\"))
                {
                    // A skipped chunk holding the marker with exactly one double quote opens the
                    // argument, and a later skipped chunk with exactly one double quote closes it.
                    if (str.Count(f => f == '"') == 1)
                    {
                        m_insideADDINfield = true;
                    }
                }
                else if (m_insideADDINfield && commaCount == 1)
                {
                    m_insideADDINfield = false;
                }
                // Each skipped call, an empty chunk included, uses up one pending skip, and the
                // count may go below zero.
                m_skipRuns--;
            }
            // cp moves by the chunk length whether or not a run was made, so later bookmark and
            // field positions stay aligned with the text.
            cp = cp + text.Count;
            return run;
        }

        /// <summary>
        /// This method parses the given text and applies to the specified Word run.
        /// </summary>
        /// <param name="run">The parent element to which the text has to be assigned.</param>
        /// <param name="text">Text Content to parse.</param>
        /// <param name="chpx">Character property exceptions.</param>
        /// <param name="cp">Character position</param>
        private void ParseText(Run run, List<char> text, CharacterPropertyExceptions chpx, ref int cp)
        {
            // Instruction characters of an open field gather here across this chunk and are
            // written as one FieldCode at the end.
            StringBuilder instrText = new StringBuilder();
            for (int idx = 0; idx < text.Count; idx++)
            {
                char c = text[idx];
                switch (c)
                {
                    // A field begin may emit a FieldChar, a picture or a drawing, and may move idx
                    // forward past the field's instruction.
                    case AsciiCode.FieldBegin:
                        {
                            AppendFieldBegin(run, text.Count, chpx, cp, ref idx);
                            break;
                        }
                    // Separator and end marks update field state and end processing of this chunk
                    // at once.
                    case AsciiCode.FieldSeparator:
                        {
                            AppendFieldSeparator(run);
                            return;
                        }
                    case AsciiCode.FieldEnd:
                        {
                            AppendFieldEnd(run);
                            return;
                        }
                    // Image and drawing marks are replaced by their converted element; the mark
                    // character itself is not added as text.
                    case AsciiCode.InlineImage:
                        {
                            ProcessInlineImage(run, chpx, cp, idx);
                            continue;
                        }
                    case AsciiCode.FloatingDrawing:
                        {
                            //In the file handled,Drawings is placed as character
                            ProcessFloatingDrawing(run, cp, idx);
                            continue;
                        }
                }

                // Between an open field's begin and separator, valid characters are instruction
                // text, not display text.
                if (BetweenFieldBeginAndFieldSeparator() && AsciiCode.IsValidChar(c))
                {
                    instrText.Append(c); 
                    continue;
                }
                ComposeRegularTextOrAddBreak(run, c);
            }

            // A FieldCode is written only while the instruction is still open and has more than
            // three characters.
            if (BetweenFieldBeginAndFieldSeparator() && !string.IsNullOrEmpty(instrText.ToString()) && instrText.ToString().Length > 3)
            {
                AppendAsFieldData(run, instrText);
            }

            // Text still pending at the end of the chunk is written and cleared, so it does not
            // spill into the next run.
            if (m_currentText != null)
            {
                AppendAsRegularText(run);
            }
        }

        private void AppendTab(Run run)
        {
            run.AppendChild(new TabChar());
        }

        private void AppendFieldEnd(Run run)
        {
            // An end mark writes a FieldChar only when a begin was written, then clears both flags
            // so the next field starts fresh.
            if (m_fieldBeginOpened)
            {
                run.Append(new FieldChar() { FieldCharType = FieldCharValues.End });
                m_fieldBeginOpened = false;
                m_fieldSeparatorOpened = false;
            }
        }

        private void AppendFieldSeparator(Run run)
        {
            // Marks the instruction as finished, so later characters are treated as display text.
            if (m_fieldBeginOpened)
            {
                run.Append(new FieldChar() { FieldCharType = FieldCharValues.Separate });
                m_fieldSeparatorOpened = true;
            }
        }

        private void AppendAsRegularText(Run run)
        {
            // Appends a shallow copy of the pending Text and clears it.
            run.Append(m_currentText.CloneNode(false));
            m_currentText = null;
        }

        private static void AppendAsFieldData(Run run, StringBuilder instrText)
        {
            FieldCode fdefield = new FieldCode(instrText.ToString());
            run.Append(fdefield);
        }

        private void ComposeRegularTextOrAddBreak(Run run, char c)
        {
            // A break character writes the pending text first so the run keeps the source order,
            // then the break, and starts a new Text afterwards.
            if (AsciiCode.IsParagraphSeparator(c))
            {
                if (m_currentText != null)
                {
                    run.Append(m_currentText);
                }
                AddBreak(run, c);
                m_currentText = null;
                return;
            }
            // A tab splits the text the same way and becomes a TabChar.
            if (AsciiCode.IsTab(c))
            {
                if (m_currentText != null)
                {
                    run.Append(m_currentText);
                }
                AppendTab(run);
                m_currentText = null;
                return;
            }
            // Spaces are kept with Space set to Preserve so leading and trailing blanks survive in
            // the XML.
            if (AsciiCode.IsSpace(c))
            {
                if (m_currentText == null)
                {
                    m_currentText = new Text();
                }
                m_currentText.Space = SpaceProcessingModeValues.Preserve;
                m_currentText.Text += " ";
            }

            else if (AsciiCode.IsValidChar(c))
            {
                // Other characters are added only when IsValidChar accepts them; the rest are
                // dropped.
                if (m_currentText == null)
                {
                    m_currentText = new Text();
                }
                m_currentText.Text += c;
            }
        }

        private bool BetweenFieldBeginAndFieldSeparator()
        {
            // True from a link field's begin until its separator or end.
            return m_fieldBeginOpened && !m_fieldSeparatorOpened;
        }

        private void AddBreak(Run run, char c)
        {
            Break brk = new Break();

            // The page-break byte maps to a page break, vertical tab to a column break and the
            // text line break to a text-wrapping break; any other separator leaves Type unset.
            switch (c)
            {
                case AsciiCode.ByteBreak:
                    brk.Type = BreakValues.Page;
                    break;
                case AsciiCode.VerticalTab:
                    brk.Type = BreakValues.Column;
                    break;
                case AsciiCode.LineBreakFromText:
                    brk.Type = BreakValues.TextWrapping;
                    break;
            }

            // A Break without a Type attribute is not appended, so unmapped separators add
            // nothing.
            if (brk.HasAttributes)
            {
                run.Append(brk);
            }
        }

        private void AppendFieldBegin(Run run, int textLenght, CharacterPropertyExceptions chpx, int cp, ref int idx)
        {
            //open tag         
            int localSkip = 0;
            // The field's start CP is the chunk's starting cp plus the offset of the begin mark;
            // ProcessField reports how many characters to skip.
            OpenXmlElement element = ProcessField(cp + idx, chpx, ref localSkip);
            if (element != null)
            {
                run.Append(element);
            }
            // idx moves forward by that count only when the chunk has more than one character; the
            // loop's own increment then adds one more, and a count reaching past the chunk ends
            // the loop.
            if (textLenght > 1)
            {
                if (localSkip > 0)
                {
                    idx += localSkip;
                }
            }
        }

        private void ProcessFloatingDrawing(Run run, int cp, int idx)
        {
            // Pending text is written before the drawing so both keep their source order.
            if (m_currentText != null)
            {
                run.Append(m_currentText);
                m_currentText = null;
            }
            // The drawing is looked up by its CP and converted as floating, not inline.
            OpenXmlElement element = ProcessFloating(idx + cp, false);
            if (element != null)
            {
                run.Append(element);
            }
        }

        private void ProcessInlineImage(Run run, CharacterPropertyExceptions chpx, int cp, int idx)
        {
            // Pending text is written before the picture so both keep their source order.
            if (m_currentText != null)
            {
                run.Append(m_currentText);
                m_currentText = null;
            }
            // The picture's position is the CP plus fcMin; the converter reads the data stream
            // with this run's CHPX and shares stream_position with every other picture conversion.
            int tempfileCp = cp + idx + m_wordDocument.DocumentContext.FIB.fcMin;
            List<CharacterPropertyExceptions> chpxtemp = new List<CharacterPropertyExceptions>(100);
            chpxtemp.Add(chpx);
            PictureConverter picConv = new PictureConverter(m_wordDocument.DocumentContext.DataStream, tempfileCp, chpxtemp, m_wordDocument.Document.MainDocumentPart, ref stream_position);
            Picture picture = picConv.GetPicture();
            run.Append(picture);
        }

        /// <summary>
        /// Processes the field that begins at the given character position
        /// </summary>
        /// <param name="cpFieldStart"> Field start position</param>
        /// <param name="chpx">Character property exceptions</param>
        /// <param name="skipChars">Number of characters to skip</param>
        /// <returns></returns>
        private OpenXmlElement ProcessField(int cpFieldStart, CharacterPropertyExceptions chpx, ref int skipChars)
        {
            // Both counters are reset first, so a field that returns early for a missing end
            // leaves nothing to skip.
            skipChars = 0;
            m_skipRuns = 0;

            // The field text runs from the begin mark through the end mark inclusive; the
            // separator search may find a mark past this field's end.
            int fieldEnd = m_wordDocument.DocumentContext.GetFieldEndPos(cpFieldStart);
            int fieldSeparator = m_wordDocument.DocumentContext.SearchNextMark(m_wordDocument.DocumentContext.Text, cpFieldStart, AsciiCode.FieldSeparator);

            if (fieldEnd < 0)
            {
                return null;
            }
            string field = new string(m_wordDocument.DocumentContext.Text.GetRange(cpFieldStart, fieldEnd - cpFieldStart + 1).ToArray());
            bool excelObject = false;
            bool noProcess = false;
            // Fields that are not converted set how many following runs to drop and return null;
            // when several tests match, the last count stands, so text containing both
            // INCLUDEPICTURE and QUOTE drops two runs.
            if (field.StartsWith("\x13 TOC"))
            {
                m_skipRuns = 1;
                noProcess = true;
            }
            if (field.Contains("ADDIN BA \\"))
            {
                m_skipRuns = 1;
                noProcess = true;
            }
            if (field.Contains("INCLUDEPICTURE"))
            {
                m_skipRuns = 1;
                noProcess = true;
            }
            if (field.Contains("QUOTE"))
            {
                m_skipRuns = 2;
                noProcess = true;
            }
            if (field.Contains("ADVANCE \\"))
            {
                m_skipRuns = 1;
                noProcess = true;
            }
            // An embedded Excel chart is converted below as an OLE object, an embedded Picture is
            // skipped, and other embedded objects go on to the later tests.
            if (field.Contains("EMBED"))
            {
                if (field.Contains("Chart") && field.Contains("Excel"))
                {
                    excelObject = true;
                }
                else
                {
                    // Not supported yet.
                    if (field.Contains("Picture"))
                    {
                        m_skipRuns = 2;
                        noProcess = true;
                    }
                }
            }

            if (noProcess)
            {
                return null;
            }


            // Link fields are tested before the embedded-object branches and are the only fields
            // that open field state, so separators and ends of other fields write no FieldChar;
            // the caller skips their characters up to the separator.
            if (IsLinkField(field))
            {
                if (fieldSeparator > cpFieldStart)
                {
                    skipChars += fieldSeparator - cpFieldStart;
                }
                m_fieldBeginOpened = true;
                m_fieldSeparatorOpened = false;
                return new FieldChar() { FieldCharType = FieldCharValues.Begin };
            }

            // Every field reaching this point drops the next four runs unless a branch below
            // changes the count.
            m_skipRuns = 4;



            OpenXmlElement returnElement = null;
            // A SHAPE field is converted as inline from the next floating-drawing mark after its
            // begin.
            if (field.Contains("SHAPE"))
            {
                int cpFloatingStart = m_wordDocument.DocumentContext.SearchNextMark(m_wordDocument.DocumentContext.Text, cpFieldStart, AsciiCode.FloatingDrawing);
                return ProcessFloating(cpFloatingStart, true);
            }
            // For an Excel chart the picture converter supplies the width and height, and the
            // OleObject is built from the first CHPX at the separator's file position.
            if (excelObject)
            {
                // Find the style char-positions and char-formattings.
                int tempCp = m_wordDocument.DocumentContext.SearchNextMark(m_wordDocument.DocumentContext.Text, cpFieldStart, AsciiCode.InlineImage) + m_wordDocument.DocumentContext.FIB.fcMin;
                List<CharacterPropertyExceptions> chpxtemp = new List<CharacterPropertyExceptions>(100);
                chpxtemp.Add(chpx);
                PictureConverter picConv = new PictureConverter(m_wordDocument.DocumentContext.DataStream, tempCp, chpxtemp, m_wordDocument.Document.MainDocumentPart, ref stream_position);
                int dPos = m_wordDocument.DocumentContext.GetPieceTable.m_fileCharacterPositions[fieldSeparator];
                OleObject ole = new OleObject(m_wordDocument.DocumentContext.GetCharacterPropertyExceptions(dPos)[0], m_wordDocument.DocumentContext.Reader);
                returnElement = ole.Convert(picConv.m_width, picConv.m_height);
            }
            else
            {
                // Other fields need an image mark strictly between begin and end; a field with a
                // separator drops two runs instead of four, and one without such a mark yields
                // null with the skip count already set.
                int pictu = m_wordDocument.DocumentContext.SearchNextMark(m_wordDocument.DocumentContext.Text, cpFieldStart, AsciiCode.InlineImage);
                if (field.Contains(AsciiCode.FieldSeparator))
                {
                    m_skipRuns = 2;
                }
                if (pictu <= cpFieldStart || pictu >= fieldEnd)
                {
                    return null;
                }
                int filePictu = pictu + m_wordDocument.DocumentContext.FIB.fcMin;
                // Takes the CHPX for just the image character, using CP plus fcMin as its file
                // position.
                List<CharacterPropertyExceptions> chpxtemp = m_wordDocument.DocumentContext.GetCharacterPropertyExceptions(filePictu, filePictu + 1);
                PictureConverter picConv = new PictureConverter(m_wordDocument.DocumentContext.DataStream, filePictu, chpxtemp,
                    m_wordDocument.Document.MainDocumentPart, ref stream_position);
                returnElement = picConv.GetPicture();
            }

            return returnElement;
        }

        private static bool IsLinkField(string field)
        {
            // Plain substring tests on the whole field text, so any field whose text contains one
            // of these words counts.
            return field.Contains("HYPERLINK") || field.Contains("REF") || field.Contains("PAGEREF");
        }

        /// <summary>
        /// This method handles the OfficeDrawing part
        /// </summary>
        /// <param name="cpStart">Current position of character</param>
        /// <param name="isInline">Inline status</param>
        /// <returns></returns>
        private OpenXmlElement ProcessFloating(int cpStart, bool isInline)
        {
            // The inline flag is stored on the shared shape converter before conversion, so it
            // applies to every shape converted in this call.
            m_shapeConverter.IsInline = isInline;
            OpenXmlElement returnElement = null;

            FileShapeAddress fileShapeAddr = null;
            // The shape address for this CP comes from the drawing plex; with none, or no
            // container for its shape id, the result is null.
            fileShapeAddr = (FileShapeAddress)m_wordDocument.DocumentContext.GetOfficeDrawingPlex.GetByteStructure(cpStart);

            if (fileShapeAddr != null)
            {
                m_shapeConverter.SetNewFileShapeAdrress(fileShapeAddr);
                ShapeContainer shapeContainer = m_wordDocument.DocumentContext.GetOfficeDrawingContent.GetShapeContainer(fileShapeAddr.m_spid);
                if (shapeContainer != null)
                {
                    Shape mainShape = shapeContainer.GetChild<Shape>();
                    // For a group, the first container is converted, then each further container
                    // in the parent group whose shape record type is 0xF00A: the address is
                    // overwritten with that child's shape id and child-anchor bounds before
                    // conversion, and the converted children are deep-cloned into the last child
                    // of the group's element.
                    if (shapeContainer != null && mainShape.ShapeIsGroup)
                    {
                        if (returnElement == null)
                        {
                            returnElement = m_shapeConverter.ConvertShape(shapeContainer);
                        }

                        List<ShapeContainer> rtnrest = m_wordDocument.DocumentContext.GetOfficeDrawingContent.ShapeContainersInGroup((GroupContainer)shapeContainer.Parent);
                        // Starts at index 1, so the container at index 0 of the group list is not
                        // converted in this loop.
                        for (int j = 1; j < rtnrest.Count; j++)
                        {
                            var shapeCont = rtnrest[j];
                            Shape shape = shapeCont.GetChild<Shape>();
                            if (shape != null && shape.RecordType == 0xF00A)
                            {
                                int val = shape.ShapeId;
                                fileShapeAddr.m_spid = val;
                                ChildAnchorRecord childAnchor = shapeCont.GetChild<ChildAnchorRecord>();
                                fileShapeAddr.m_xaLeft = childAnchor.Left;
                                fileShapeAddr.m_xaRight = childAnchor.Right;
                                fileShapeAddr.m_yaBottom = childAnchor.Bottom;
                                fileShapeAddr.m_yaTop = childAnchor.Top;
                                m_shapeConverter.SetNewFileShapeAdrress(fileShapeAddr);

                                var returnFromConversion = m_shapeConverter.ConvertShape(shapeCont);
                                if (returnFromConversion != null)
                                {
                                    foreach (var elem in returnFromConversion.ChildElements)
                                    {
                                        returnElement.LastChild.Append(elem.CloneNode(true));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A shape that is not a group is converted directly.
                        if (shapeContainer != null)
                            returnElement = m_shapeConverter.ConvertShape(shapeContainer);
                    }
                }
            }
            return returnElement;
        }
        #endregion PUBLIC_FUNCTIONS

        #region PUBLIC_GETTERS_SETTERS

        /// <summary>
        /// Returns the Word Document.
        /// </summary>
        public WordDocument Document
        {
            // Exposes the document being converted to the helpers that receive this parser.
            get { return m_wordDocument; }
        }

        /// <summary>
        /// Returns the Table parser.
        /// </summary>
        public TableParser TableParser
        {
            get { return m_tableParser; }
        }

        #endregion PUBLIC_GETTERS_SETTERS
    }
}
