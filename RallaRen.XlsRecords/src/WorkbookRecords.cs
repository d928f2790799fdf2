using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>The dt field of a BOF record: the kind of substream that follows.</summary>
    public enum DocumentType : ushort
    {
        Workbook = 0x0005,
        Worksheet = 0x0010,
        Chart = 0x0020,
        MacroSheet = 0x0040,
        /// <summary>The chart substream of [MS-OGRAPH] (docType 0x8000).</summary>
        Chart4Sheets = 0x8000,
    }

    /// <summary>BOF: the start of a substream.</summary>
    public class BOF : BiffRecord
    {
        public BOF(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            DocumentType = (DocumentType)UInt16At(2);
        }

        public DocumentType DocumentType { get; private set; }
    }

    /// <summary>BoundSheet8: a sheet's name and the offset of its BOF in the workbook stream.</summary>
    public class BOUNDSHEET : BiffRecord
    {
        public BOUNDSHEET(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            SheetOffset = UInt32At(0);
            int pos = 7;
            SheetName = ReadChars(m_data, ref pos, m_data[6]);
        }

        public uint SheetOffset { get; private set; }

        public string SheetName { get; private set; }
    }

    /// <summary>
    /// SST: the shared strings. A string may run on into the CONTINUE records that follow,
    /// each added with AddExtensionData; ExtractData reads them all once the last is in.
    /// </summary>
    public class SST : BiffRecord
    {
        private readonly List<byte[]> m_segments = new List<byte[]>();
        private readonly List<string> m_strings = new List<string>();

        public SST()
            : base(new InternalFileReader(new MemoryStream(new byte[0])), BiffRecordId.SST, 0)
        {
        }

        public SST(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            m_segments.Add(m_data);
        }

        public List<string> StringList
        {
            get { return m_strings; }
        }

        public void AddExtensionData(MemoryStream data)
        {
            m_segments.Add(data.ToArray());
        }

        public void AddStringToList(string value)
        {
            m_strings.Add(value);
        }

        /// <summary>
        /// Reads the XLUnicodeRichExtendedString entries ([MS-XLS] 2.5.293). Where the
        /// characters of a string go on in the next record, that record starts with a new flags
        /// byte for the rest of them.
        /// </summary>
        public void ExtractData()
        {
            if (m_segments.Count == 0 || m_segments[0].Length < 8)
                return;
            SegmentReader reader = new SegmentReader(m_segments, 8);
            uint unique = BitConverter.ToUInt32(m_segments[0], 4);
            for (uint i = 0; i < unique && !reader.AtEnd; i++)
            {
                int count = reader.ReadUInt16();
                byte flags = reader.ReadByte();
                int runs = (flags & 0x08) != 0 ? reader.ReadUInt16() : 0;
                int extension = (flags & 0x04) != 0 ? (int)reader.ReadUInt32() : 0;
                m_strings.Add(reader.ReadChars(count, (flags & 0x01) != 0));
                reader.Skip(runs * 4 + extension);
            }
        }

        private class SegmentReader
        {
            private readonly List<byte[]> m_segments;
            private int m_segment;
            private int m_pos;

            public SegmentReader(List<byte[]> segments, int pos)
            {
                m_segments = segments;
                m_pos = pos;
            }

            public bool AtEnd
            {
                get { return m_segment >= m_segments.Count || m_segment == m_segments.Count - 1 && m_pos >= m_segments[m_segment].Length; }
            }

            public byte ReadByte()
            {
                while (m_segment < m_segments.Count && m_pos >= m_segments[m_segment].Length)
                {
                    m_segment++;
                    m_pos = 0;
                }
                if (m_segment >= m_segments.Count)
                    throw new EndOfStreamException("The shared string table ends inside a string.");
                return m_segments[m_segment][m_pos++];
            }

            public ushort ReadUInt16()
            {
                return (ushort)(ReadByte() | ReadByte() << 8);
            }

            public uint ReadUInt32()
            {
                return (uint)(ReadUInt16() | ReadUInt16() << 16);
            }

            public void Skip(int count)
            {
                for (int i = 0; i < count && !AtEnd; i++)
                    ReadByte();
            }

            public string ReadChars(int count, bool highByte)
            {
                char[] chars = new char[count];
                for (int i = 0; i < count; i++)
                {
                    if (m_pos >= m_segments[m_segment].Length)
                    {
                        // The string goes on in the next record, under a flags byte of its own.
                        highByte = (ReadByte() & 0x01) != 0;
                    }
                    chars[i] = highByte ? (char)ReadUInt16() : (char)ReadByte();
                }
                return new string(chars);
            }
        }
    }

    /// <summary>CONTINUE: the rest of the record before it.</summary>
    public class CONTINUE : BiffRecord
    {
        public CONTINUE(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
        }

        public byte[] ContinueData
        {
            get { return m_data; }
        }
    }

    /// <summary>Font: height in twips, flags, color index, weight, underline and name.</summary>
    public class FONT : BiffRecord
    {
        public FONT(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            FontSize = UInt16At(0) / 20f;
            Italic = (UInt16At(2) & 0x0002) != 0;
            Strike = (UInt16At(2) & 0x0008) != 0;
            ColorIndex = UInt16At(4);
            Bold = UInt16At(6) >= 700;
            Underline = m_data[10] != 0;
            int pos = 15;
            FontName = ReadChars(m_data, ref pos, m_data[14]);
        }

        /// <summary>The size in points.</summary>
        public float FontSize { get; private set; }
        public bool Italic { get; private set; }
        public bool Strike { get; private set; }
        public ushort ColorIndex { get; private set; }
        public bool Bold { get; private set; }
        public bool Underline { get; private set; }
        public string FontName { get; private set; }
    }

    /// <summary>
    /// XF: a cell format ([MS-XLS] 2.4.353): font, borders, their colors and the fill.
    /// </summary>
    public class XF : BiffRecord
    {
        public XF(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            FontIdx = UInt16At(0);
            Ifmt = UInt16At(2);
            HorizontalAlignment = m_data[6] & 0x7;
            uint borders = UInt32At(10);
            LeftBorder = (int)(borders & 0xF);
            RightBorder = (int)(borders >> 4 & 0xF);
            TopBorder = (int)(borders >> 8 & 0xF);
            BottomBorder = (int)(borders >> 12 & 0xF);
            LeftBorderColorIdx = (int)(borders >> 16 & 0x7F);
            // The color of the second 7-bit field of a word is kept 3 bits up, as its users
            // shift it down.
            RightBorderColorIdx = (int)(borders >> 23 & 0x7F) << 3;
            uint colors = UInt32At(14);
            TopBorderColorIdx = (int)(colors & 0x7F);
            BottomBorderColoIdx = (int)(colors >> 7 & 0x7F) << 3;
            DiagonalBorderColorIdx = (int)(colors >> 14 & 0x7F);
            DiagonalBorder = (int)(colors >> 21 & 0xF);
            HasXFExt = (int)(colors >> 25 & 0x1);
            FillPattern = (byte)(colors >> 26 & 0x3F);
            ushort fill = UInt16At(18);
            ForeCellFillIdx = fill & 0x7F;
            BackCellFillIdx = fill >> 7 & 0x7F;
        }

        /// <summary>The position among the workbook's XF records, set by the reader of the workbook.</summary>
        public int XfIndex { get; set; }
        public int FontIdx { get; private set; }
        /// <summary>The number format (FORMAT.Ifmt, or a built-in format below 164).</summary>
        public int Ifmt { get; private set; }
        /// <summary>alc: 0 general, 1 left, 2 center, 3 right, 4 fill, 5 justify, 6 centered across.</summary>
        public int HorizontalAlignment { get; private set; }
        public int LeftBorder { get; private set; }
        public int RightBorder { get; private set; }
        public int TopBorder { get; private set; }
        public int BottomBorder { get; private set; }
        public int DiagonalBorder { get; private set; }
        public int LeftBorderColorIdx { get; private set; }
        public int RightBorderColorIdx { get; private set; }
        public int TopBorderColorIdx { get; private set; }
        public int BottomBorderColoIdx { get; private set; }
        public int DiagonalBorderColorIdx { get; private set; }
        public int HasXFExt { get; private set; }
        public byte FillPattern { get; private set; }
        public int ForeCellFillIdx { get; private set; }
        public int BackCellFillIdx { get; private set; }
    }

    /// <summary>
    /// XFExt: full colors of an XF. A color given as RGB reads "RRGGBB"; others stay empty.
    /// </summary>
    public class XFExt : BiffRecord
    {
        public XFExt(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            CellForeColor = CellBackColor = TopBorderColor = BottomBorderColor = string.Empty;
            LeftBorderColor = RightBorderColor = DiagonalBorderColor = TextColor = string.Empty;
            XfIdx = UInt16At(14);
            int count = UInt16At(18);
            int pos = 20;
            for (int i = 0; i < count && pos + 4 <= m_data.Length; i++)
            {
                ushort type = UInt16At(pos);
                ushort size = UInt16At(pos + 2);
                // FullColorExt: xclrType 2 is an RGB value, red byte first.
                string color = size >= 12 && pos + 12 <= m_data.Length && UInt16At(pos + 4) == 2
                    ? new RGBColor(UInt32At(pos + 8)).HexCode6Digits
                    : string.Empty;
                switch (type)
                {
                    case 0x04: CellForeColor = color; break;
                    case 0x05: CellBackColor = color; break;
                    case 0x07: TopBorderColor = color; break;
                    case 0x08: BottomBorderColor = color; break;
                    case 0x09: LeftBorderColor = color; break;
                    case 0x0A: RightBorderColor = color; break;
                    case 0x0B: DiagonalBorderColor = color; break;
                    case 0x0D: TextColor = color; break;
                }
                pos += Math.Max((int)size, 4);
            }
        }

        public int XfIdx { get; private set; }
        public string CellForeColor { get; private set; }
        public string CellBackColor { get; private set; }
        public string TopBorderColor { get; private set; }
        public string BottomBorderColor { get; private set; }
        public string LeftBorderColor { get; private set; }
        public string RightBorderColor { get; private set; }
        public string DiagonalBorderColor { get; private set; }
        public string TextColor { get; private set; }
    }

    /// <summary>Format: a number format's index and its format code.</summary>
    public class FORMAT : BiffRecord
    {
        public FORMAT(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            Ifmt = UInt16At(0);
            int pos = 4;
            FormatString = ReadChars(m_data, ref pos, UInt16At(2));
        }

        public int Ifmt { get; private set; }

        public string FormatString { get; private set; }
    }

    /// <summary>Palette: the colors that replace the default ones from index 8 on.</summary>
    public class PaletteColor : BiffRecord
    {
        public PaletteColor(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RgbColorList = new List<RGBColor>();
            for (int i = 0; i < UInt16At(0) && 2 + i * 4 + 4 <= m_data.Length; i++)
                RgbColorList.Add(new RGBColor(UInt32At(2 + i * 4)));
        }

        public List<RGBColor> RgbColorList { get; private set; }

        public int ColorCount
        {
            get { return RgbColorList.Count; }
        }
    }

    /// <summary>ExternSheet: the sheet ranges that formulas refer to.</summary>
    public class ExternSheet : BiffRecord
    {
        public ExternSheet(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            XTIList = new List<XTI>();
            for (int i = 0; i < UInt16At(0) && 2 + i * 6 + 6 <= m_data.Length; i++)
                XTIList.Add(new XTI((short)UInt16At(4 + i * 6), (short)UInt16At(6 + i * 6)));
        }

        public List<XTI> XTIList { get; private set; }

        public int XTICount
        {
            get { return XTIList.Count; }
        }
    }

    /// <summary>XTI: the first and last sheet of a reference.</summary>
    public class XTI
    {
        public XTI(short first, short last)
        {
            ITabFirst = first;
            ITabLast = last;
        }

        public short ITabFirst { get; private set; }

        public short ITabLast { get; private set; }
    }

    /// <summary>MsoDrawingGroup: the OfficeArt drawing group of the workbook.</summary>
    public class MSODRAWINGGROUP : BiffRecord
    {
        public MSODRAWINGGROUP(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
        }

        public byte[] DrawingData
        {
            get { return m_data; }
        }
    }
}
