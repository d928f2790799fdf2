/*
 * Reads the records of a workbook stream. ReadRecord takes a two-byte type and a two-byte length,
 * then builds the class that matches the type, or a plain BiffRecord for any other type. Every
 * constructor first reads the whole body into m_data, so the reader ends at the next record's
 * header no matter which fields the subclass decodes. Subclasses then pull their fields out of
 * m_data with UInt16At, UInt32At and ReadChars.
 */
using System;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Record types of the workbook stream ([MS-XLS] 2.3) that the converters read.
    /// </summary>
    public enum BiffRecordId : ushort
    {
        FORMULA = 0x0006,
        EOF = 0x000A,
        EXTERNSHEET = 0x0017,
        FILEPASS = 0x002F,
        FONT = 0x0031,
        CONTINUE = 0x003C,
        OBJ = 0x005D,
        COLINFO = 0x007D,
        BOUNDSHEET = 0x0085,
        PALETTE = 0x0092,
        MULRK = 0x00BD,
        MULBLANK = 0x00BE,
        DBCELL = 0x00D7,
        XF = 0x00E0,
        MERGEDCELLS = 0x00E5,
        MSODRAWINGGROUP = 0x00EB,
        MSODRAWING = 0x00EC,
        SST = 0x00FC,
        LABELSST = 0x00FD,
        TXO = 0x01B6,
        DIMENSIONS = 0x0200,
        BLANK = 0x0201,
        NUMBER = 0x0203,
        STRING = 0x0207,
        ROW = 0x0208,
        RK = 0x027E,
        FORMAT = 0x041E,
        SHRFMLA = 0x04BC,
        BOF = 0x0809,
        XFEXT = 0x087D,
        SERFMT = 0x105D,
    }

    /// <summary>
    /// A record of the workbook stream: its type, its length and its body, which the
    /// constructor reads whole, leaving the reader at the next record.
    /// </summary>
    public class BiffRecord
    {
        /// <summary>
        /// The body without its four-byte header; the offsets that subclasses pass to the helpers
        /// count from its first byte.
        /// </summary>
        protected readonly byte[] m_data;

        public BiffRecord(InternalFileReader reader, BiffRecordId id, ushort length)
        {
            BiffRecordId = id;
            BiffRecordLength = length;
            // The whole body is read here, even the bytes a subclass never looks at, so the next
            // ReadRecord starts exactly at a header.
            m_data = reader.ReadBytes(length);
        }

        public BiffRecordId BiffRecordId { get; private set; }

        public ushort BiffRecordLength { get; private set; }

        protected ushort UInt16At(int offset)
        {
            // BitConverter reads in the machine's byte order and throws when offset + 2 runs past
            // the end of m_data.
            return BitConverter.ToUInt16(m_data, offset);
        }

        protected uint UInt32At(int offset)
        {
            return BitConverter.ToUInt32(m_data, offset);
        }

        /// <summary>
        /// Characters after a flags byte whose bit 0 says 16-bit (set) or compressed 8-bit
        /// characters (the low bytes of UTF-16) ([MS-XLS] 2.5.293 XLUnicodeString); pos moves past them.
        /// </summary>
        internal static string ReadChars(byte[] data, ref int pos, int count)
        {
            // The flags byte is consumed even when count is 0.
            bool highByte = (data[pos++] & 0x01) != 0;
            // The byte count is clipped to what is left of data and, for 16-bit characters,
            // rounded down to an even number. With count 5, 16-bit characters and 7 bytes left,
            // min(10, 7) = 7 becomes 6, so 3 characters come back instead of an exception.
            int bytes = Math.Min(highByte ? count * 2 : count, data.Length - pos) & (highByte ? ~1 : ~0);
            StringBuilder result = new StringBuilder(count);
            for (int i = 0; i < bytes; i += highByte ? 2 : 1)
                result.Append(highByte ? BitConverter.ToChar(data, pos + i) : (char)data[pos + i]);
            // pos moves by the bytes actually read, which can be fewer than count would need.
            pos += bytes;
            return result.ToString();
        }
    }

    /// <summary>
    /// Reads the next record of a workbook stream as the class of its type.
    /// </summary>
    public static class BiffRecordIdToClassType
    {
        public static BiffRecord ReadRecord(InternalFileReader reader)
        {
            // Any type value casts to the enum, even one with no named member; such a value falls
            // to the default case.
            BiffRecordId id = (BiffRecordId)reader.ReadUInt16();
            ushort length = reader.ReadUInt16();
            switch (id)
            {
                case BiffRecordId.BOF: return new BOF(reader, id, length);
                case BiffRecordId.BOUNDSHEET: return new BOUNDSHEET(reader, id, length);
                case BiffRecordId.SST: return new SST(reader, id, length);
                case BiffRecordId.CONTINUE: return new CONTINUE(reader, id, length);
                case BiffRecordId.FONT: return new FONT(reader, id, length);
                case BiffRecordId.XF: return new XF(reader, id, length);
                case BiffRecordId.XFEXT: return new XFExt(reader, id, length);
                case BiffRecordId.FORMAT: return new FORMAT(reader, id, length);
                case BiffRecordId.PALETTE: return new PaletteColor(reader, id, length);
                case BiffRecordId.EXTERNSHEET: return new ExternSheet(reader, id, length);
                case BiffRecordId.MSODRAWINGGROUP: return new MSODRAWINGGROUP(reader, id, length);
                case BiffRecordId.MSODRAWING: return new MSODRAWING(reader, id, length);
                case BiffRecordId.OBJ: return new OBJ(reader, id, length);
                case BiffRecordId.TXO: return new TXO(reader, id, length);
                case BiffRecordId.ROW: return new ROW(reader, id, length);
                case BiffRecordId.COLINFO: return new COLINFO(reader, id, length);
                case BiffRecordId.DIMENSIONS: return new DIMENSIONS(reader, id, length);
                case BiffRecordId.DBCELL: return new DBCELL(reader, id, length);
                case BiffRecordId.MERGEDCELLS: return new MERGECELLS(reader, id, length);
                case BiffRecordId.LABELSST: return new LABELSST(reader, id, length);
                case BiffRecordId.NUMBER: return new NUMBER(reader, id, length);
                case BiffRecordId.RK: return new RK(reader, id, length);
                case BiffRecordId.MULRK: return new MULRK(reader, id, length);
                case BiffRecordId.BLANK: return new BLANK(reader, id, length);
                case BiffRecordId.MULBLANK: return new MULBLANK(reader, id, length);
                case BiffRecordId.FORMULA: return new FORMULA(reader, id, length);
                case BiffRecordId.STRING: return new STRING(reader, id, length);
                // Types without a class of their own are still read whole, so the stream stays
                // aligned.
                default: return new BiffRecord(reader, id, length);
            }
        }
    }
}
