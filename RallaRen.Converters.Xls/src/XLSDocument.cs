using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion;

namespace RallaRen
{
	/// <summary>
	/// Represents the parsed version of an Excel document.
	/// </summary>
	internal class XlsDocument : IXlsDocument
	{
		// ------------------- Constants -------------------
		private static readonly string Workbook = "Workbook";
		public static readonly float DEFAULT_ROW_HEIGHT = 16.9575f;
		public static readonly float DEFAULT_COLUMN_WIDTH = 64F;
		public static readonly float EMU_TO_PX = 9525F;
		public static readonly float POINT_TO_PX = 1.33F;
		public static readonly float MAXIMUM_DIGIT_WIDTH = 7.41F;

		// ------------------- Private fields -------------------		
		private List<string> m_fontKeys = new List<string>();
		private ExternSheet m_externSheet;		
		private List<BOUNDSHEET> m_boundsheets = new List<BOUNDSHEET>(5);
		private List<XF> m_documentCellXfList = new List<XF>(20);
		private List<XF> m_documentStyleXfList = new List<XF>(20);
		private List<XFExt> m_documentXFExtList = new List<XFExt>(20);
		private List<FONT> m_documentFontList = new List<FONT>(20);
		private List<byte[]> m_pictureDataList = new List<byte[]>();
		private List<TXO> m_txoList = new List<TXO>(20);
		private List<FORMULA> m_formulaDataList = new List<FORMULA>(20);
		private SST m_documentSST;
		private PaletteColor m_documentPaletteColor;
		private System.IO.MemoryStream m_sstStream = new System.IO.MemoryStream();
		private List<System.IO.MemoryStream> m_sstStreamList = new List<System.IO.MemoryStream>(2);
		private System.IO.MemoryStream m_officeDrawingStream = new System.IO.MemoryStream();
		private System.Xml.XmlWriter m_xmlWriter;
		private Dictionary<int, FORMAT> m_formatDataMap = new Dictionary<int, FORMAT>(20);
		private List<XlsSheet> m_sheets = new List<XlsSheet>();
		private InternalFileReader m_reader;
		private Dictionary<string, List<ChartCellReference>> m_referencedCells = new Dictionary<string, List<ChartCellReference>>(100);
		// ------------------- Public properties -------------------
		/// <summary>
		/// Gets the sheet collection
		/// </summary>
		public List<XlsSheet> Sheets { get { return this.m_sheets; } }
		/// <summary>
		/// Gets the SST Data
		/// </summary>
		public SST DocumentSST { get { return this.m_documentSST; } }
		/// <summary>
		/// Gets the Extended Format Records Data for Document
		/// </summary>
		public List<XF> DocumentCellXfList { get { return this.m_documentCellXfList; } }
		/// <summary>
		/// Gets the Stylee  Extended Format Records Data for Document
		/// </summary>
		public List<XF> DocumentStyleXfList { get { return this.m_documentStyleXfList; } }
		/// <summary>
		/// Gets the XFExt Records Data for Document
		/// </summary>
		public List<XFExt> DocumentXFExtList { get { return this.m_documentXFExtList; } }
		/// <summary>
		/// Gets the Fonts Data for Document
		/// </summary>
		public List<FONT> DocumentFontList { get { return this.m_documentFontList; } }
		/// <summary>
		/// Gets the TXO Data for Document
		/// </summary>
		public List<TXO> DocumentTxoList { get { return this.m_txoList; } }
		/// <summary>
		/// Gets the Formats Data for Document
		/// </summary>
		public Dictionary<int, FORMAT> FormatDataMap { get { return this.m_formatDataMap; } }
		/// <summary>
		/// Gets the Picture Data for Document
		/// </summary>
		public List<byte[]> PictureDataList { get { return this.m_pictureDataList; } }
		/// <summary>
		/// Gets the palette colors for Document
		/// </summary>
		public PaletteColor DocumentPaletteColor { get { return this.m_documentPaletteColor; } }
		public PaletteColor PalleteColor { get { return this.m_documentPaletteColor; } }
		public System.Xml.XmlWriter XmlWriter { get { return this.m_xmlWriter; } }

		public XlsDocument()
		{ }

		public XlsDocument(System.Xml.XmlWriter xmlWriter)
		{
			this.m_xmlWriter = xmlWriter;
		}
		/// <summary>
		/// Writes document start tag
		/// </summary>
		/// <param name="pen"></param>
		public void WriteStartDocument(System.Xml.XmlWriter pen)
		{
			pen.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
			pen.WriteAttributeString("suppress-page-breaks", "true");
		}
		/// <summary>
		/// Write end document tag
		/// </summary>
		/// <param name="pen"></param>
		public void WriteEndDocument(System.Xml.XmlWriter pen)
		{
			pen.WriteEndElement();
			pen.Flush();
		}

		public void ParseXlsDocument(Stream inputStream, List<SpreadSheetInfo> spreadSheetInfoList)
		{
			Logger.Debug("Parsing document");
			this.Parse(inputStream, spreadSheetInfoList);
		}

		/// <summary>
		/// Starts the parsing of the Excel document.
		/// </summary>
		public void Parse(Stream inputStream, List<SpreadSheetInfo> spreadSheetInfoList)
		{

			this.ExtractData(inputStream);

			BiffRecordId previousType = BiffRecordId.SERFMT;	// Initialize this to a record value that is neither MSODRAWINGGROUP nor SST.

			while (m_reader.BaseStream.Position < m_reader.BaseStream.Length)
			{
				BiffRecord biffRecord = BiffRecordIdToClassType.ReadRecord(m_reader);
				BiffRecordId recordId = biffRecord.BiffRecordId;
				switch (recordId)
				{
					case BiffRecordId.FILEPASS:
						if (biffRecord.BiffRecordLength != 0)
							throw new UnsupportedFormatException("Document is encrypted.");
						break;

					case BiffRecordId.SST:
						{
							this.m_documentSST = (SST)biffRecord;
							break;
						}
					case BiffRecordId.MSODRAWINGGROUP:
						{
							MSODRAWINGGROUP drawingGroup = (MSODRAWINGGROUP)biffRecord;
							foreach (byte item in drawingGroup.DrawingData)
								m_officeDrawingStream.WriteByte(item);
							break;
						}
					case BiffRecordId.CONTINUE: // Continue record, type depends on previous record
						{
							CONTINUE continueRecord = (CONTINUE)biffRecord;
							switch (previousType)
							{
								case BiffRecordId.MSODRAWINGGROUP:
									// Append the continue record to the existing drawing stream
									foreach (byte b in continueRecord.ContinueData)
										m_officeDrawingStream.WriteByte(b);
									break;
								case BiffRecordId.SST:
									// Append the continue record to the existing SST record
									this.m_documentSST.AddExtensionData(new MemoryStream(continueRecord.ContinueData));
									break;
							}
							break;
						}
					case BiffRecordId.XF:
						{
							XF xf = (XF)biffRecord;
							xf.XfIndex = m_documentCellXfList.Count;
							m_documentCellXfList.Add(xf);

							break;
						}
					case BiffRecordId.XFEXT:
						{
							XFExt xfext = (XFExt)biffRecord;
							m_documentXFExtList.Add(xfext);
							break;
						}
					case BiffRecordId.FONT:
						{
							FONT font = (FONT)biffRecord;
							m_documentFontList.Add(font);
							break;
						}
					case BiffRecordId.FORMAT:
						{
							FORMAT format = (FORMAT)biffRecord;
							if (!(this.m_formatDataMap.ContainsKey(format.Ifmt)))
							{
								this.m_formatDataMap.Add(format.Ifmt, format);
							}
							break;
						}

					case BiffRecordId.PALETTE:
						this.m_documentPaletteColor = (PaletteColor)biffRecord;
						break;

					case BiffRecordId.EXTERNSHEET:
						this.m_externSheet = (ExternSheet)biffRecord;
						break;

					case BiffRecordId.EOF:
						break;
					case BiffRecordId.BOF:
						break;
				}
				// Set the current record as the previous record for the next iteration, ignoring Continue records
				if (biffRecord.BiffRecordId != BiffRecordId.CONTINUE)
					previousType = biffRecord.BiffRecordId;
			}

			this.GetPictureData();

			if (this.m_documentSST != null)
				this.m_documentSST.ExtractData();

			foreach (XlsSheet xlsSheet in m_sheets)
			{
				xlsSheet.ParseAndWrite(this, spreadSheetInfoList);
			}
		}
		/// <summary>
		/// Extracts the Workbook stream from the input CFB and initializes the reader.
		/// </summary>
		/// <param name="inputStream">Input Compound File</param>
		private void ExtractData(Stream inputStream)
		{
			CompoundFileReader cfReader = new CompoundFileReader(inputStream);
			try
			{
				this.m_reader = new InternalFileReader(cfReader.RetrieveInternalFileStream(XlsDocument.Workbook));
			}
			catch (CompoundFileException)
			{
				/*In Excel-5.0 the Workbook is called as Book. Not supported by the converter*/
				cfReader.RetrieveInternalFileStream("Book");
				throw new UnsupportedFormatException("Excel version 5.0 detected. Only Excel 97-2003 and newer are supported.");
			}


			List<BOUNDSHEET> boundsheets = new List<BOUNDSHEET>(5);

			//Retrieving the bundsheet offset value from the Bundsheet structure.
			//i.e., Offset of the particular worksheet data substream from the beginning of file.
			bool eof = false;
			while (!eof)
			{
				ushort recordId = this.m_reader.ReadUInt16();
				ushort recordLength = this.m_reader.ReadUInt16();
				switch (recordId)
				{
					case 0x000A://End of stream
						eof = true;
						break;
					case 0x85:
						boundsheets.Add(new BOUNDSHEET(this.m_reader, (BiffRecordId)recordId, recordLength));
						break;
					default:
						this.m_reader.BaseStream.Seek(recordLength, SeekOrigin.Current);
						break;
				}
			}
			long streamLength = m_reader.BaseStream.Length;
			for (ushort i = 0; i < boundsheets.Count; i++)
			{
				int sheetLength = 0;
				// Determine the length of the individual sheet's byte stream
				long sheetStart = (long)boundsheets[i].SheetOffset;
				long sheetEnd;
				if (i == boundsheets.Count - 1)
					sheetEnd = streamLength;
				else
					sheetEnd = (long)boundsheets[i + 1].SheetOffset;
				if (sheetStart < 0 || sheetEnd < sheetStart || sheetEnd > streamLength || sheetEnd - sheetStart > int.MaxValue)
					throw new UnsupportedFormatException("Invalid worksheet offset in workbook stream.");
				sheetLength = (int)(sheetEnd - sheetStart);
				byte[] sheetData = m_reader.ReadBytes(boundsheets[i].SheetOffset, sheetLength);
				m_sheets.Add(new XlsSheet(new InternalFileReader(new MemoryStream(sheetData))));
				m_sheets[m_sheets.Count - 1].Name = boundsheets[i].SheetName;
			}
			// Save workbook globals seperately.
			if (boundsheets.Count > 0)
			{
				int globalsLength = (int)boundsheets[0].SheetOffset;
				byte[] globalData = m_reader.ReadBytes(0, globalsLength);
				m_reader = new InternalFileReader(new MemoryStream(globalData));
			}

			this.m_boundsheets = new List<BOUNDSHEET>(boundsheets);
		}

		private bool IsSheetBOF(long position)
		{
			foreach (BOUNDSHEET record in this.m_boundsheets)
			{
				if (record.SheetOffset == (position - 4))
					return true;
			}
			return false;
		}

		private bool SeekToBoundsheet(InternalFileReader reader, ushort sheetIndex)
		{
			if (sheetIndex < 0 || sheetIndex >= this.m_boundsheets.Count)
				return false;
			reader.BaseStream.Seek(this.m_boundsheets[sheetIndex].SheetOffset, SeekOrigin.Begin);
			return true;
		}

		public void AddFont(string key)
		{
			if (!m_fontKeys.Contains(key))
			{
				m_fontKeys.Add(key);
			}
		}

		/// <summary>
		/// Writes the font resources based on the run properties collected during parsing.
		/// </summary>
		/// <param name="xmlWriter"></param>
		public void WriteFontResources(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("resources");

			// Add the default font styles - this may be a intrusive, generation-based step.
			xmlWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);

			foreach (string Key in m_fontKeys)
			{
				ResourcesUtil.WriteFontReasourceFromKey(Key, xmlWriter);
			}
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Extracting colors, picture Data, etc which is  stored in Office Drawing
		/// </summary>
		public void GetPictureData()
		{
			if (this.m_officeDrawingStream.Length == 0)
				return;
			InternalFileReader drawingReader = new InternalFileReader(this.m_officeDrawingStream);
			drawingReader.BaseStream.Seek(0, SeekOrigin.Begin);

			DrawingGroup drawingGroup = null;

			try
			{
				drawingGroup = (DrawingGroup)OfficeRecordManager.ParseRecord(drawingReader);
			}
			catch (Exception e)
			{
				ErrorHandler.ReportError(e);
				//Assuming it to be a corrupted drawing stream, Since there is no way to detect this state. Skipping Image conversion...
				return;
			}
			BStoreContainer bstore = drawingGroup.GetChild<BStoreContainer>();
			if (bstore == null)
			{
				return;
			}

			List<BlipStoreEntryRecord> bses = bstore.GetChildren<BlipStoreEntryRecord>();
			if (bses == null)
			{
				return;
			}

			foreach (BlipStoreEntryRecord bse in bses)
			{
				if (bse.m_blip != null)
				{
					if (bse.m_blip is OfficeBlip)
					{
						m_pictureDataList.Add(((OfficeBlip)bse.m_blip).ImageBytes);
					}
					else if (bse.m_blip is MetaFileBlip)
					{
						byte[] img = ((MetaFileBlip)bse.m_blip).Decrompress();
						m_pictureDataList.Add(img);
					}
				}
				else
					m_pictureDataList.Add(new byte[0]);
			}
		}

		public string GetITXIString(ushort index)
		{
			if (index < 0 || index >= m_externSheet.XTICount)
				return string.Empty;
			XTI xti = m_externSheet.XTIList[index];
			if (xti.ITabFirst < 0 || xti.ITabFirst >= m_boundsheets.Count || xti.ITabLast < 0 || xti.ITabLast >= m_boundsheets.Count)
				return string.Empty;
			string firstSheet = m_boundsheets[xti.ITabFirst].SheetName;
			string lastSheet = m_boundsheets[xti.ITabLast].SheetName;
			if (firstSheet == lastSheet)
				return firstSheet;
			return firstSheet + ":" + lastSheet;

		}

		/// <summary>
		/// Add the cell to referece Dictionary. This used to get the CellReferences for chart catelog.
		/// </summary>
		/// <param name="cell">Cell to be added to the Referenced cells.</param>
		/// <param name="sheetName">Sheetname</param>
		public void AddCellToReference(string sheetName, ChartCellReference cell)
		{
			if (!m_referencedCells.ContainsKey(sheetName))
			{
				m_referencedCells.Add(sheetName, new List<ChartCellReference>(10));
			}
			if (!m_referencedCells[sheetName].Exists(x =>
			{
				if (x.RowIndex == cell.RowIndex && x.ColumnIndex == cell.ColumnIndex)
					return true;
				return false;
			}))
			{
				m_referencedCells[sheetName].Add(cell);
			}
		}

		/// <summary>
		/// Get the cell for respective rowIndex and columnIndex values.
		/// </summary>
		/// <param name="sheetName">Sheetname</param>
		/// <param name="rowIndex">Rowindex of the cell</param>
		/// <param name="colIndex">Columnindex of the cell</param>
		/// <returns></returns>
		public ChartCellReference GetCellFromReference(string sheetName, ushort rowIndex, ushort colIndex)
		{
			if (!m_referencedCells.ContainsKey(sheetName))
				return null;
			foreach (ChartCellReference cell in m_referencedCells[sheetName])
			{
				if (cell.RowIndex == rowIndex - 1 && cell.ColumnIndex == colIndex)
				{
					return cell;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the collection of cells for the respective cellrerence values.
		/// </summary>
		/// <param name="cellReference">CellReference which contains first and last point of the cell reference.</param>
		/// <returns>Collection of cells available in the cellreference</returns>
		public List<ChartCellReference> GetCellsFromReference(CellReference cellReference)
		{
			if (!m_referencedCells.ContainsKey(cellReference.SheetName))
				return new List<ChartCellReference>(1);
			List<ChartCellReference> cells = new List<ChartCellReference>(m_referencedCells.Count);
			foreach (ChartCellReference cell in m_referencedCells[cellReference.SheetName])
			{
				if (cell.RowIndex >= (cellReference.FirstPoint.RowIdx - 1u) &&
					  cell.RowIndex <= (cellReference.LastPoint.RowIdx - 1u) &&
					  cell.ColumnIndex >= cellReference.FirstPoint.ColIdx &&
					  cell.ColumnIndex <= cellReference.LastPoint.ColIdx)
				{
					cells.Add(cell);
				}
			}
			return cells;
		}
	}
}
