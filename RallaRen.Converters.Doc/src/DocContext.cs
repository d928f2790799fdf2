/*
 * Opens a Word binary document held in a compound file and loads what conversion needs. It reads
 * the file information block, then the table stream that block selects, then the drawing, text
 * box, section and bookmark tables. It also reads the full text from the piece table, the
 * character and paragraph formatting pages, and the lookup maps for section and paragraph
 * properties. CreateDocContext runs all loading once through ExtractInfo, and the other methods
 * then read that state. FindValidPapx remembers its last match in m_lastPapx and returns it for
 * positions with no entry of their own, so its results depend on call order.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace RallaRen
{
	internal class BookmarkFirstDescriptor : PlexElement
	{
		public Int16 ibkl;
		public Int16 bkc;

		/// <summary>
		/// Reads ibkl and then bkc as two Int16 values, so each entry is 4 bytes, the element size
		/// given for the bookmark start plex in ExtractInfo.
		/// </summary>
		public BookmarkFirstDescriptor(InternalFileReader reader)
		{
			ibkl = reader.ReadInt16();
			bkc = reader.ReadInt16();
		}
	}

	/// <summary>
	/// Class for accessing different resources from .doc format based on the WordProcessingDoc specification
	/// </summary>
	internal class DocContext
	{
		private CompoundFileReader m_reader;

		private FileInformationBlock m_fib;

		/// <summary>
		/// The collection of characters of the WordProcessingDocument
		/// </summary>
		private List<char> m_text;

		private InternalFileStream m_tableStream;

		private InternalFileStream m_dataStream;

		private InternalFileStream m_wordDocumentStream;

		private List<FormattedDiskPageCHPX> m_chpxFkpMap;

		private List<FormattedDiskPagePAPX> m_papxFkpsMap;
		
		//store the papxs by file position
		private Dictionary<int, ParagraphPropertyExceptions> m_papxMap;
		
		//store the sepxs for sections 
		private Dictionary<int, SectionPropertyExceptions> m_sepxMap;

		/// <summary>
		/// Paragraph properties most recently matched by FindValidPapx, reused for positions with
		/// no entry.
		/// </summary>
		private ParagraphPropertyExceptions m_lastPapx;

		private SectionPropertyExceptions m_lastValidSepx;

		/// <summary>
		/// One begin/end character position pair for each field found by ExtractFloatingFields.
		/// </summary>
		private List<Pair<int>> m_floatingFields = new List<Pair<int>>(100);

		private PieceTable m_pieceTable;

		internal StringTable BookmarkNames;

		private OfficeDrawingPlex m_officeDrawingPlex;

		private OfficeDrawingPlex m_textBoxPlex;

		private OfficeDrawingPlex m_sectionPlex;

		internal OfficeDrawingPlex BookmarkStartPlex;
		internal OfficeDrawingPlex BookmarkEndPlex;

		private OfficeDrawingContent m_officeDrawingContent;

		/// <summary>
		/// Protected, so instances come from CreateDocContext, which runs the loading, or from a
		/// subclass.
		/// </summary>
		protected DocContext()
		{
		}

		/// <summary>
		/// Create a new DocContext object
		/// </summary>
		/// <param name="inStm">Strem to read from</param>
		/// <returns>Wordfile data</returns>
		public static DocContext CreateDocContext(System.IO.Stream inStm)
		{
			DocContext result = new DocContext();

			result.ExtractInfo(inStm);

			return result;
		}

		/// <summary>
		/// The file information block is read first from the start of the WordDocument stream,
		/// because every later table is located through its offsets and lengths.
		/// </summary>
		private void ExtractInfo(System.IO.Stream inStm)
		{
			m_reader = new CompoundFileReader(inStm);
			m_wordDocumentStream = m_reader.RetrieveInternalFileStream("WordDocument");
			m_wordDocumentStream.Seek(0, SeekOrigin.Begin);

			m_fib = new FileInformationBlock(new InternalFileReader(m_wordDocumentStream));

			// A nonzero nFib decides the version; when it is zero, nFibNew decides instead. Either
			// value below Word97 throws, naming Word 6.0 or 95 when it matches.
			if (m_fib.nFib != 0)
			{
				if (m_fib.nFib < FileInformationBlock.Version.Word97)
				{
					if (m_fib.nFib == FileInformationBlock.Version.Word60)
						throw new UnsupportedFormatException("Word version 6.0 detected. Only Word 97-2003 and newer are supported.");

					if (m_fib.nFib == FileInformationBlock.Version.Word95)
						throw new UnsupportedFormatException("Word version 95 detected. Only Word 97-2003 and newer are supported.");

					throw new UnsupportedFormatException("Word version\u00A05 or earlier\u00A0not supported. Only Word 97-2003 and newer are supported.");
				}
			}
			else if (m_fib.nFibNew < FileInformationBlock.Version.Word97)
			{
				if (m_fib.nFibNew == FileInformationBlock.Version.Word60)
					throw new UnsupportedFormatException("Word version 6.0 detected. Only Word 97-2003 and newer are supported.");

				if (m_fib.nFibNew == FileInformationBlock.Version.Word95)
					throw new UnsupportedFormatException("Word version 95 detected. Only Word 97-2003 and newer are supported.");

				throw new UnsupportedFormatException("Word version\u00A05 or earlier\u00A0not supported. Only Word 97-2003 and newer are supported.");
			}

			// fWhichTblStm chooses which of the two table streams holds the tables read below.
			if (m_fib.fWhichTblStm)
				m_tableStream = m_reader.RetrieveInternalFileStream("1Table");
			else
				m_tableStream = m_reader.RetrieveInternalFileStream("0Table");

			// This might not exist.
			try
			{
				// If the Data stream cannot be retrieved, the error is reported and m_dataStream
				// stays null, and that null is passed on to the paragraph page reader.
				m_dataStream = m_reader.RetrieveInternalFileStream("Data");
			}
			catch (Exception x)
			{
				ErrorHandler.ReportError(x);
				m_dataStream = null;
			}

			// ConversionException passes through unchanged. Any other failure becomes an
			// UnsupportedFormatException when fEncrypted is set; otherwise it is rethrown.
			try
			{
				// TextBox break descriptors
				m_textBoxPlex = new OfficeDrawingPlex(typeof(BreakDescriptor), 6, m_tableStream, m_fib.fcPlcfTxbxBkd, m_fib.lcbPlcfTxbxBkd);

				m_officeDrawingPlex = new OfficeDrawingPlex(typeof(FileShapeAddress), 26, m_tableStream, m_fib.fcPlcSpaMom, m_fib.lcbPlcSpaMom);

				// Section descriptors
				m_sectionPlex = new OfficeDrawingPlex(typeof(SectionDescriptor), 12, m_tableStream, m_fib.fcPlcfSed, m_fib.lcbPlcfSed);

				BookmarkNames = new StringTable(typeof(string), TableStream, FIB.fcSttbfBkmk, FIB.lcbSttbfBkmk);
				BookmarkStartPlex = new OfficeDrawingPlex(typeof(BookmarkFirstDescriptor), 4, TableStream, FIB.fcPlcfBkf, FIB.lcbPlcfBkf);
				BookmarkEndPlex = new OfficeDrawingPlex(null, 0, TableStream, FIB.fcPlcfBkl, FIB.lcbPlcfBkl);

				m_officeDrawingContent = new OfficeDrawingContent(m_fib, m_tableStream);

				m_pieceTable = new PieceTable(m_fib, m_tableStream);
				// The text must be loaded before ExtractFloatingFields runs, because that method
				// scans m_text.
				m_text = m_pieceTable.GetAllChars(m_wordDocumentStream);
				ExtractFloatingFields();

				m_papxFkpsMap = FormattedDiskPagePAPX.GetAllPAPXFKPs(m_fib, m_wordDocumentStream, m_tableStream, m_dataStream);
				m_chpxFkpMap = FormattedDiskPageCHPX.GetAllCHPXFKPs(m_fib, m_wordDocumentStream, m_tableStream);

				//init the sepx dictionary
				m_sepxMap = new Dictionary<int, SectionPropertyExceptions>();
				// Entries whose fcSepx is -1 are skipped. Each kept entry is keyed by the plex
				// position at i + 1, the end of its section. It is read at fcSepx as a 16-bit
				// count followed by count minus 2 bytes.
				for (int i = 0; i < SectionPlex.GetElementCount(); i++)
				{
					SectionDescriptor sa = SectionPlex.ElementAt(i) as SectionDescriptor;
					if (sa.fcSepx != -1)
					{
						//find the stopping fc
						int fcStop = SectionPlex.CharacterPositionAt(i + 1);
						//get the SEPX from the WordDocument stream
						System.IO.BinaryReader br = new System.IO.BinaryReader(WordDocumentStream);
						WordDocumentStream.Seek(sa.fcSepx, SeekOrigin.Begin);
						short cbSepx = br.ReadInt16();
						SectionPropertyExceptions sepx = new SectionPropertyExceptions(br.ReadBytes(cbSepx - 2));
						m_sepxMap.Add(fcStop, sepx);
					}
				}

				// Maps each fc of every paragraph page to its properties. A repeated fc makes Add
				// throw, and the handler below rethrows that.
				m_papxMap = new Dictionary<int, ParagraphPropertyExceptions>(10);
				for (int i = 0; i < m_papxFkpsMap.Count; i++)
				{
					for (int j = 0; j < m_papxFkpsMap[i].m_grppapx.Length; j++)
					{
						m_papxMap.Add(m_papxFkpsMap[i].m_rgfc[j], m_papxFkpsMap[i].m_grppapx[j]);
					}
				}
			}
			catch (ConversionException)
			{
				throw;
			}
			catch (Exception)
			{
				if (m_fib.fEncrypted)
					throw new UnsupportedFormatException("Encrypted DOC document");

				throw;
			}
		}

		public CompoundFileReader Reader
		{
			get { return m_reader; }
		}

		public FileInformationBlock FIB
		{
			get { return m_fib; }
		}

		public List<char> Text
		{
			get { return m_text; }
		}

		public InternalFileStream TableStream
		{
			get { return m_tableStream; }
		}

		public InternalFileStream DataStream
		{
			get { return m_dataStream; }
		}

		public InternalFileStream WordDocumentStream
		{
			get { return m_wordDocumentStream; }
		}

		public OfficeDrawingPlex GetOfficeDrawingPlex
		{
			get { return m_officeDrawingPlex; }
		}

		public OfficeDrawingPlex TextBoxPlex
		{
			get { return m_textBoxPlex; }
		}

		public OfficeDrawingPlex SectionPlex
		{
			get { return m_sectionPlex; }
		}

		public OfficeDrawingContent GetOfficeDrawingContent
		{
			get { return m_officeDrawingContent; }
		}

		public PieceTable GetPieceTable
		{
			get { return m_pieceTable; }
		}

		public List<Pair<int>> FloatingFields
		{
			get { return m_floatingFields; }
		}

		public ParagraphPropertyExceptions LastPapx
		{
			get { return m_lastPapx; }
			set { m_lastPapx = value; }
		}

		public List<FormattedDiskPageCHPX> ChpxFkpMap
		{
			get { return m_chpxFkpMap; }
		}

		public List<FormattedDiskPagePAPX> PapxFkpsMap
		{
			get { return m_papxFkpsMap; }
		}

		/// <summary>
		/// An exact key returns that section's properties. Otherwise the keys are walked, starting
		/// from the position at plex index 1, and the previous stop's entry is returned when
		/// cpParaEnd lies strictly between two stops. For example, with stops 100 and 250 and 100
		/// at index 1, cpParaEnd 180 returns the entry keyed 100. If nothing matches, the result is
		/// null.
		/// </summary>
		public SectionPropertyExceptions GetSectionPropertyExceptions(int cpParaEnd)
		{
			SectionPropertyExceptions sepx = null;

			try
			{
				sepx = m_sepxMap[cpParaEnd];
				m_lastValidSepx = sepx;
			}
			catch (KeyNotFoundException)
			{
				int prevFcStop = SectionPlex.CharacterPositionAt(1);
				foreach (int curFcStop in m_sepxMap.Keys)
				{
					if (cpParaEnd > prevFcStop && cpParaEnd < curFcStop)
					{
						sepx = m_sepxMap[prevFcStop];
						break;
					}
					prevFcStop = curFcStop;
				}
			}
			return sepx;
		}

		/// <summary>
		/// Starts at the sum of ccpText, ccpFtn, ccpHdr, ccpAtn and ccpEdn, so only characters
		/// after those counts are scanned.
		/// </summary>
		protected void ExtractFloatingFields()
		{
			int cp = FIB.ccpText + FIB.ccpFtn + FIB.ccpHdr + FIB.ccpAtn + FIB.ccpEdn;
			while (cp < m_text.Count)
			{
				if (m_text[cp].Equals(AsciiCode.FieldBegin))
				{
					// SearchNextMark returns cp itself when no end follows, and cp holds
					// FieldBegin, so p > cp means an end was found. For example, a begin at 500
					// with the next end at 520 adds (500, 520) and resumes at 521, so any begin
					// inside that span gets no pair of its own.
					int p = SearchNextMark(m_text, cp, AsciiCode.FieldEnd);
					if (p > cp)
					{
						m_floatingFields.Add(new Pair<int>(cp, p));
						cp = p + 1;
						continue;
					}
				}
				cp++;
			}
		}

		/// <summary>
		/// Collects the properties of every page entry whose fc equals fcPos exactly; the list is
		/// empty when none match.
		/// </summary>
		public List<CharacterPropertyExceptions> GetCharacterPropertyExceptions(int fcPos)
		{
			List<CharacterPropertyExceptions> chpxs = new List<CharacterPropertyExceptions>(100);
			foreach(FormattedDiskPageCHPX page in m_chpxFkpMap)
			{
				for(int i = 0; i < page.m_grpchpx.Length; i++)
				{
					if(page.m_rgfc[i] == fcPos)
						chpxs.Add(page.m_grpchpx[i]);
				}
			}
			return chpxs;
		}

		/// <summary>
		/// Takes entries that start in [fcMin, fcMax), plus an entry that starts before fcMin and
		/// ends after it. With boundaries 0, 100 and 200 and fcMin 150, the entry at 100 is taken
		/// because it spans 150. This reads m_rgfc[i + 1], so each page keeps one more boundary
		/// than properties.
		/// </summary>
		public List<CharacterPropertyExceptions> GetCharacterPropertyExceptions(int fcMin, int fcMax)
		{
			List<CharacterPropertyExceptions> chpxs = new List<CharacterPropertyExceptions>(100);
			foreach(FormattedDiskPageCHPX page in m_chpxFkpMap)
			{
				for(int i = 0; i < page.m_grpchpx.Length; i++)
				{
					if(page.m_rgfc[i] < fcMin && page.m_rgfc[i + 1] > fcMin)
						chpxs.Add(page.m_grpchpx[i]);
					else if(page.m_rgfc[i] >= fcMin && page.m_rgfc[i] < fcMax)
						chpxs.Add(page.m_grpchpx[i]);
				}
			}		
			return chpxs;
		}

		/// <summary>
		/// Returns the start fc of each run, chosen by the same rule as the range overload above.
		/// It relies on pages in ascending fc order: pages ending before fcMin are skipped, and the
		/// first page starting past fcMax ends the search.
		/// </summary>
		public List<int> GetFileCharacterPositions(int fcMin, int fcMax)
		{
			List<int> fcPositions = new List<int>(10);
			for(int f = 0; f < m_chpxFkpMap.Count; ++f)
			{
				FormattedDiskPageCHPX page = m_chpxFkpMap[f];
				int lastIndex = page.m_rgfc.Length - 1;

				// Based on the offsets of the content we are able to limit the number of fkps to search.
				if(page.m_rgfc[lastIndex] < fcMin)
					continue; // This page lies before the range we are searching for.

				if(page.m_rgfc[0] > fcMax)
					break; // Not possible for the pages to get back within the range. Stopping now.

				// Special treatment for the last page. We have to have the last fc also for the other pages.
				int tempLastIndex = lastIndex;
				if (f == m_chpxFkpMap.Count - 1)
					tempLastIndex = page.m_rgfc.Length;

				for(int i = 0; i < tempLastIndex; ++i)
				{
					if(page.m_rgfc[i] < fcMin && page.m_rgfc[i + 1] > fcMin)
						fcPositions.Add(page.m_rgfc[i]);
					else if(page.m_rgfc[i] >= fcMin && page.m_rgfc[i] < fcMax)
						fcPositions.Add(page.m_rgfc[i]);
				}
			}
			return fcPositions;
		}

		/// <summary>
		/// An exact fc match updates m_lastPapx. Any other fc returns the last match, or null if
		/// there was none and LastPapx was never set.
		/// </summary>
		public ParagraphPropertyExceptions FindValidPapx(int fc)
		{
			if (m_papxMap.ContainsKey(fc))
				m_lastPapx = m_papxMap[fc];

			return m_lastPapx;
		}

		/// <summary>
		/// True when cp + 1 is a boundary in the section plex; for example, cp 99 with a boundary
		/// at 100 gives true.
		/// </summary>
		public bool IsSectionEnd(int cp)
		{
			int fc = cp + 1;
			return m_sectionPlex.ContainsCharacterPosition(fc);
		}

		/// <summary>
		/// Return position of the field end for the starting field position
		/// </summary>
		/// <param name="startPos">Position start of the field from</param>
		/// <returns>Field end</returns>
		public int GetFieldEndPos(int startPos)
		{
			// Returns the first FieldEnd at or after startPos, or -1 when there is none.
			for (int i = startPos; i < m_text.Count; i++)
			{
				if (m_text[i] == '\x15')
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Util function. Search for the next position equals mark.
		/// </summary>
		/// <param name="chars">Collection of characters</param>
		/// <param name="initialCp">Position to start searching from</param>
		/// <param name="mark">character to search for</param>
		/// <returns>position of the next mark character</returns>
		public int SearchNextMark(List<char> chars, int initialCp, char mark)
		{
			// The result stays initialCp when the mark is absent, so a miss looks the same as a
			// mark at initialCp itself.
			int retcp = initialCp;
			for (int i = initialCp; i < chars.Count; i++)
			{
				if (chars[i] == mark)
				{
					retcp = i;
					break;
				}
			}

			return retcp;
		}
	}
}
