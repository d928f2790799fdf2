using System;
using System.Collections.Generic;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// An STTB ([MS-DOC] 2.2.4): a table of strings in the table stream, such as the bookmark
    /// names. 0xFFFF first marks 16-bit strings with 2-byte lengths.
    /// </summary>
    public class StringTable
    {
        public List<string> Strings { get; private set; }

        /// <param name="dataType">The type of the entries: strings.</param>
        public StringTable(Type dataType, InternalFileStream tableStream, uint fc, uint lcb)
        {
            Strings = new List<string>();
            if (lcb == 0)
                return;
            InternalFileReader reader = new InternalFileReader(tableStream);
            reader.BaseStream.Seek(fc, System.IO.SeekOrigin.Begin);
            bool extended = reader.ReadUInt16() == 0xFFFF;
            if (!extended)
                reader.BaseStream.Seek(-2, System.IO.SeekOrigin.Current);
            int count = reader.ReadUInt16();
            int extra = reader.ReadUInt16();
            for (int i = 0; i < count && reader.BaseStream.Position < fc + lcb; i++)
            {
                int length = extended ? reader.ReadUInt16() : reader.ReadByte();
                Strings.Add(extended ? Encoding.Unicode.GetString(reader.ReadBytes(length * 2)) : Encoding.GetEncoding(1252).GetString(reader.ReadBytes(length)));
                reader.ReadBytes(extra);
            }
        }
    }

    /// <summary>
    /// A border: Brc80 (4 bytes, a color index) or Brc (8 bytes, a COLORREF) ([MS-DOC] 2.9.15,
    /// 2.9.16). cv is the color red byte first either way.
    /// </summary>
    public class BorderCode
    {
        public uint cv;
        public byte dptLineWidth;

        public BorderCode(byte[] bytes)
        {
            if (bytes.Length >= 8)
            {
                cv = BitConverter.ToUInt32(bytes, 0);
                dptLineWidth = bytes[4];
            }
            else if (bytes.Length >= 4)
            {
                dptLineWidth = bytes[0];
                cv = ColorParser.IcoToColorRef(bytes[2]);
            }
        }
    }

    /// <summary>
    /// Shading: Shd80 (2 bytes of color indexes and pattern) or Shd (10 bytes: fore and back
    /// COLORREF and the pattern) ([MS-DOC] 2.9.247, 2.9.248).
    /// </summary>
    public class ShadingProperty
    {
        public uint cvFore;
        public uint cvBack;
        public byte icoFore;
        public byte icoBack;
        public ushort ipat;

        public ShadingProperty(byte[] bytes)
        {
            if (bytes.Length >= 10)
            {
                cvFore = BitConverter.ToUInt32(bytes, 0);
                cvBack = BitConverter.ToUInt32(bytes, 4);
                ipat = BitConverter.ToUInt16(bytes, 8);
            }
            else if (bytes.Length >= 2)
            {
                ushort shd = BitConverter.ToUInt16(bytes, 0);
                icoFore = (byte)(shd & 0x1F);
                icoBack = (byte)(shd >> 5 & 0x1F);
                ipat = (ushort)(shd >> 10);
            }
        }
    }

    /// <summary>
    /// Turns the colors of a document (COLORREF values and the 16 color indexes, Ico) into
    /// "RRGGBB".
    /// </summary>
    public class ColorParser
    {
        public enum ByteOrder
        {
            RedFirst,
            BlueFirst,
        }

        // Ico ([MS-DOC] 2.9.119) as RRGGBB: black, blue, cyan, green, magenta, red, yellow, white,
        // then their dark forms and two grays; 0 is automatic.
        private static readonly uint[] IcoColors =
        {
            0xFF000000, 0x000000, 0x0000FF, 0x00FFFF, 0x00FF00, 0xFF00FF, 0xFF0000, 0xFFFF00, 0xFFFFFF,
            0x000080, 0x008080, 0x008000, 0x800080, 0x800000, 0x808000, 0x808080, 0xC0C0C0,
        };

        private readonly uint m_color;
        private readonly ByteOrder m_order;

        public ColorParser(uint color, ByteOrder order)
        {
            m_color = color;
            m_order = order;
        }

        public string SixDigitHexCode
        {
            get
            {
                byte first = (byte)m_color, third = (byte)(m_color >> 16);
                byte red = m_order == ByteOrder.RedFirst ? first : third;
                byte blue = m_order == ByteOrder.RedFirst ? third : first;
                return red.ToString("X2") + ((byte)(m_color >> 8)).ToString("X2") + blue.ToString("X2");
            }
        }

        public static string GetColor(int color, bool redFirst)
        {
            return new ColorParser((uint)color, redFirst ? ByteOrder.RedFirst : ByteOrder.BlueFirst).SixDigitHexCode;
        }

        /// <summary>
        /// The color of a Brc80 or Brc operand; null when it is automatic.
        /// </summary>
        public static string GetBorderColor(byte[] brc)
        {
            uint cv = new BorderCode(brc).cv;
            return (cv & 0xFF000000) == 0xFF000000 ? null : GetColor((int)cv, true);
        }

        /// <summary>An Ico as a COLORREF (red byte first); 0xFF000000 for automatic.</summary>
        internal static uint IcoToColorRef(byte ico)
        {
            uint rgb = ico < IcoColors.Length ? IcoColors[ico] : 0xFF000000;
            return rgb == 0xFF000000 ? rgb : (rgb >> 16 & 0xFF) | (rgb & 0xFF00) | (rgb & 0xFF) << 16;
        }
    }
}
