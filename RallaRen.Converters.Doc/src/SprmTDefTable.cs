using System;
using RallaRen.Converters.Doc.Constants;

namespace RallaRen
{
    /// <summary>
    /// The operand of sprmTDefTable ([MS-DOC] 2.9.316 TDefTableOperand, after cb): the column
    /// count, the cell edges and a TC80 per cell.
    /// </summary>
    internal class SprmTDefTable
    {
        public short[] m_rgdxaCenter;
        public TC80[] m_rgTc80;

        public SprmTDefTable(byte[] bytes)
        {
            int columns = bytes.Length > 0 ? bytes[0] : 0;
            m_rgdxaCenter = new short[columns + 1];
            int pos = 1;
            for (int i = 0; i <= columns && pos + 2 <= bytes.Length; i++, pos += 2)
                m_rgdxaCenter[i] = BitConverter.ToInt16(bytes, pos);

            // A row may store fewer TC80s than it has columns.
            int stored = Math.Max(0, Math.Min(columns, (bytes.Length - pos) / 20));
            m_rgTc80 = new TC80[stored];
            for (int i = 0; i < stored; i++, pos += 20)
            {
                ushort tcgrf = BitConverter.ToUInt16(bytes, pos);
                m_rgTc80[i].horzMerge = (byte)(tcgrf & 0x3);
                m_rgTc80[i].textFlow = (TextFlow)(tcgrf >> 2 & 0x7);
                m_rgTc80[i].vertMerge = (VerticalMergeFlag)(tcgrf >> 5 & 0x3);
                m_rgTc80[i].ftsWidth = (CellWidthType)(tcgrf >> 9 & 0x7);
                m_rgTc80[i].fFitText = (tcgrf & 0x1000) != 0;
                m_rgTc80[i].fNoWrap = (tcgrf & 0x2000) != 0;
                m_rgTc80[i].fHideMark = (tcgrf & 0x4000) != 0;
                m_rgTc80[i].wWidth = BitConverter.ToInt16(bytes, pos + 2);
            }
        }
    }
}
