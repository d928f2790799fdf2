/*
 * Reads the BIFF records of an Excel workbook stream to find its chart substream and sheet names,
 * and answers the IXlsDocument queries the chart converter makes. Both constructors build an
 * InternalFileReader and pass it to Parse, which walks the stream record by record. Only Chart and
 * GetITXIString return data gathered here; the cell, string-table and font members return empty or
 * null results.
 */
using System.Collections.Generic;
using System.IO;
using RallaRen.Charts;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace RallaRen
{
    internal class EmbeddedXmlDocument : IXlsDocument
    {
        #region IXlsDocument Members

        public EmbeddedXmlDocument(Stream workbookStream, bool isWorkbookStream)
        {
            // The input is already the Workbook stream, so its bytes are buffered and read
            // directly as BIFF records.
            byte[] buf = new byte[workbookStream.Length];
            workbookStream.Read(buf, 0, buf.Length);
            InternalFileReader xlsReader = new InternalFileReader(new MemoryStream(buf));
            Parse(xlsReader);
        }

        public EmbeddedXmlDocument(Stream xlsStreamData)
        {
            // Here the input is a compound file, and its Workbook stream is extracted before
            // parsing.
            InternalFileReader xlsReader = new InternalFileReader(new CompoundFileReader(xlsStreamData).RetrieveInternalFileStream("Workbook"));

            Parse(xlsReader);
        }

        /// <summary>
        /// Parse a .xls file
        /// </summary>
        private void Parse(InternalFileReader reader)
        {
            // Each record is a 2-byte id, a 2-byte body length and then the body, so every case
            // has to leave the reader at the next record header.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                BiffRecordId id = (BiffRecordId)reader.ReadUInt16();
                ushort length = reader.ReadUInt16();
                switch (id)
                {
                    case BiffRecordId.BOUNDSHEET:
                        BOUNDSHEET boundsheet = new BOUNDSHEET(reader, id, length);
                        m_boundsheets.Add(boundsheet);
                        break;
                    case BiffRecordId.EXTERNSHEET:
                        ExternSheet externSheet = new ExternSheet(reader, id, length);
                        break;
                    case BiffRecordId.BOF:
                        BOF bof = new BOF(reader, id, length);
                        if (bof.DocumentType == DocumentType.Chart)
                        {
                            // Moves back length bytes so that ChartElement can read the chart
                            // starting from its BOF record; both shared id instances are reset
                            // before each chart is read.
                            reader.BaseStream.Seek(0 - length, SeekOrigin.Current);
                            ChartAxisId.ChartFormatIdInstance.Reset();
                            ChartFormatId.ChartFormatIdInstance.Reset();
                            // Only the first chart substream becomes Chart; later ones are still
                            // constructed from the reader but dropped.
                            if (m_chartElement == null)
                            {

                                m_chartElement = new ChartElement(reader, id, length);
                            }
                            else
                            {
                                ChartElement tmp = new ChartElement(reader, id, length);
                            }
                        }
                        break;
                    case BiffRecordId.EOF:
                        // do nothing
                        break;
                    default:
                        // Records without a case are skipped by their body length.
                        reader.BaseStream.Seek(length, SeekOrigin.Current);
                        break;
                }
            }
        }

        #endregion

        #region IXlsDocument Members

        /// <summary>
        /// The index is ignored: every lookup returns the first BOUNDSHEET name, or an empty string
        /// when the workbook had none.
        /// </summary>
        public string GetITXIString(ushort index)
        {
            // the name of the first sheet is used
            if (m_boundsheets.Count == 0)
            {
                return string.Empty;
            }
            return m_boundsheets[0].SheetName;
        }

        /// <summary>
        /// Cell references are neither stored nor resolved: this does nothing, and the lookups
        /// below return null or an empty list.
        /// </summary>
        public void AddCellToReference(string sheetName, ChartCellReference cell)
        {
        }

        public ChartCellReference GetCellFromReference(string sheetName, ushort rowIndex, ushort colIndex)
        {
            return null;
        }

        public List<ChartCellReference> GetCellsFromReference(CellReference cellReference)
        {
            return new List<ChartCellReference>();
        }

        /// <summary>
        /// Each get creates a new empty SST, and DocumentFontList a new empty list, so nothing
        /// added to them is kept.
        /// </summary>
        public SST DocumentSST
        {
            get
            {
                return new SST();
            }
        }

        public List<FONT> DocumentFontList
        {
            get
            {
                return new List<FONT>();
            }
        }

        /// <summary>
        /// Null when Parse found no BOF of chart type.
        /// </summary>
        public ChartElement Chart
        {
            get
            {
                return m_chartElement;
            }
        }
        #endregion

        #region private members

        private List<BOUNDSHEET> m_boundsheets = new List<BOUNDSHEET>();
        private ChartElement m_chartElement;

        #endregion

    }
}
