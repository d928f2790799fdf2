using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>Row: a row's number and height.</summary>
    public class ROW : BiffRecord
    {
        /// <summary>Pixels per point, as the converters count them.</summary>
        private const float PointToPx = 1.33f;

        public ROW(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RowNumber = UInt16At(0);
            RowHeight = (UInt16At(6) & 0x7FFF) / 20f * PointToPx;
        }

        public int RowNumber { get; private set; }

        /// <summary>The height in pixels (stored in twips).</summary>
        public float RowHeight { get; private set; }
    }

    /// <summary>ColInfo: the width and format of a range of columns.</summary>
    public class COLINFO : BiffRecord
    {
        public COLINFO(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            ColFirst = UInt16At(0);
            ColLast = UInt16At(2);
            // Stored in 1/256 of a character width, padding included; 7 pixels a character.
            ColWidth = (float)Math.Truncate((UInt16At(4) + 18) / 256.0 * 7);
            XFIndex = UInt16At(6);
        }

        public ushort ColFirst { get; private set; }
        public ushort ColLast { get; private set; }

        /// <summary>The width in pixels.</summary>
        public float ColWidth { get; private set; }
        public ushort XFIndex { get; private set; }
    }

    /// <summary>Dimensions: the used range of a sheet; the last row and column are one past the end.</summary>
    public class DIMENSIONS : BiffRecord
    {
        public DIMENSIONS(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            FirstRow = UInt32At(0);
            LastRow = UInt32At(4);
            FirstCol = UInt16At(8);
            LastCol = UInt16At(10);
        }

        public uint FirstRow { get; set; }
        public uint LastRow { get; set; }
        public ushort FirstCol { get; set; }
        public ushort LastCol { get; set; }
    }

    /// <summary>DBCell: the end of a block of rows, with the offset back to its first row.</summary>
    public class DBCELL : BiffRecord
    {
        public DBCELL(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RowGroupStartOffset = UInt32At(0);
        }

        public uint RowGroupStartOffset { get; private set; }
    }

    /// <summary>MergeCells: merged ranges of a sheet (Ref8: first and last row, first and last column).</summary>
    public class MERGECELLS : BiffRecord
    {
        public MERGECELLS(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RefStructureList = new List<REF>();
            for (int i = 0; i < UInt16At(0) && 2 + i * 8 + 8 <= m_data.Length; i++)
                RefStructureList.Add(new REF(UInt16At(2 + i * 8), UInt16At(4 + i * 8), UInt16At(6 + i * 8), UInt16At(8 + i * 8)));
        }

        public List<REF> RefStructureList { get; private set; }
    }

    /// <summary>A range of rows and columns.</summary>
    public class REF
    {
        public REF(int firstRow, int lastRow, int firstColumn, int lastColumn)
        {
            FirstRow = firstRow;
            LastRow = lastRow;
            FirstColumn = firstColumn;
            LastColumn = lastColumn;
        }

        public int FirstRow { get; private set; }
        public int LastRow { get; private set; }
        public int FirstColumn { get; private set; }
        public int LastColumn { get; private set; }
    }

    /// <summary>The first six bytes of a cell record: row, column and XF index.</summary>
    public abstract class CellRecord : BiffRecord
    {
        protected CellRecord(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RowIndex = UInt16At(0);
            ColumnIndex = UInt16At(2);
            XFIndex = UInt16At(4);
        }

        public ushort RowIndex { get; private set; }
        public ushort ColumnIndex { get; private set; }
        public ushort XFIndex { get; private set; }

        /// <summary>
        /// An RkNumber ([MS-XLS] 2.5.217): a 30-bit integer or the high 30 bits of a double,
        /// divided by 100 when bit 0 is set. An integer not divided stays an int.
        /// </summary>
        internal static object DecodeRk(uint rk)
        {
            bool divide = (rk & 0x01) != 0;
            if ((rk & 0x02) != 0)
            {
                int value = (int)rk >> 2;
                return divide ? (object)(value / 100.0) : value;
            }
            double number = BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
            return divide ? number / 100 : number;
        }
    }

    /// <summary>LabelSst: a cell holding a shared string.</summary>
    public class LABELSST : CellRecord
    {
        public LABELSST(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            SSTIndex = UInt32At(6);
        }

        public uint SSTIndex { get; private set; }
    }

    /// <summary>Number: a cell holding a double.</summary>
    public class NUMBER : CellRecord
    {
        public NUMBER(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            Value = BitConverter.ToDouble(m_data, 6);
        }

        public double Value { get; private set; }
    }

    /// <summary>RK: a cell holding an RkNumber (int or double).</summary>
    public class RK : CellRecord
    {
        public RK(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            Value = DecodeRk(UInt32At(6));
        }

        public object Value { get; private set; }
    }

    /// <summary>Blank: an empty formatted cell.</summary>
    public class BLANK : CellRecord
    {
        public BLANK(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
        }
    }

    /// <summary>
    /// A run of cells in one row: row, first column, one entry per column, last column.
    /// </summary>
    public abstract class MultipleCellRecord : BiffRecord
    {
        private readonly int m_entrySize;

        protected MultipleCellRecord(InternalFileReader reader, BiffRecordId id, ushort length, int entrySize)
            : base(reader, id, length)
        {
            m_entrySize = entrySize;
            RowIndex = UInt16At(0);
            FirstColIndex = UInt16At(2);
            LastColIndex = UInt16At(m_data.Length - 2);
        }

        public ushort RowIndex { get; private set; }
        public ushort FirstColIndex { get; private set; }
        public ushort LastColIndex { get; private set; }

        /// <summary>The offset of the entry of a column, which starts with its XF index.</summary>
        protected int EntryOffset(int column)
        {
            return 4 + (column - FirstColIndex) * m_entrySize;
        }

        public ushort GetXFIndex(int column)
        {
            return UInt16At(EntryOffset(column));
        }
    }

    /// <summary>MulRk: RK cells of adjacent columns.</summary>
    public class MULRK : MultipleCellRecord
    {
        public MULRK(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length, 6)
        {
        }

        public object GetRkNumber(int column)
        {
            return CellRecord.DecodeRk(UInt32At(EntryOffset(column) + 2));
        }
    }

    /// <summary>MulBlank: blank cells of adjacent columns.</summary>
    public class MULBLANK : MultipleCellRecord
    {
        public MULBLANK(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length, 2)
        {
        }
    }

    /// <summary>The kind of a formula's cached result.</summary>
    public enum FormulaType
    {
        Number,
        String,
        Boolean,
        Error,
        Empty,
    }

    /// <summary>
    /// Formula: a cell's formula with its last result; a string result follows in a STRING
    /// record.
    /// </summary>
    public class FORMULA : CellRecord
    {
        public FORMULA(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            // FormulaValue: a double, unless its top two bytes are 0xFFFF; then byte 0 tells
            // the kind and byte 2 holds a boolean or error value.
            if (UInt16At(12) != 0xFFFF)
            {
                Type = FormulaType.Number;
                Value = BitConverter.ToDouble(m_data, 6);
                return;
            }
            switch (m_data[6])
            {
                case 0: Type = FormulaType.String; break;
                case 1: Type = FormulaType.Boolean; Value = m_data[8]; break;
                case 2: Type = FormulaType.Error; Value = m_data[8]; break;
                default: Type = FormulaType.Empty; break;
            }
        }

        public FormulaType Type { get; private set; }

        public double Value { get; private set; }
    }

    /// <summary>String: the string result of the formula before it.</summary>
    public class STRING : BiffRecord
    {
        public STRING(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            int pos = 2;
            Value = ReadChars(m_data, ref pos, UInt16At(0));
        }

        public string Value { get; private set; }
    }
}
