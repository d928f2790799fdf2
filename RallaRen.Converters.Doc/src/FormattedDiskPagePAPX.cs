using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// A PapxFkp ([MS-DOC] 2.9.175): a 512-byte page of the WordDocument stream holding the
    /// paragraph properties of crun text ranges.
    /// </summary>
    internal class FormattedDiskPagePAPX : FormattedDiskPage
    {
        public ParagraphPropertyExceptions[] m_grppapx;

        public FormattedDiskPagePAPX(InternalFileStream wordStream, int offset, InternalFileStream dataStream)
        {
            m_type = FKPType.Paragraph;
            m_wordStream = wordStream;

            byte[] fkp = new byte[512];
            wordStream.Read(fkp, 0, 512, offset);

            // rgfc (crun + 1 FCs) and rgbx (crun BxPaps of 13 bytes) fit before the crun byte.
            m_crun = (byte)Math.Min((int)fkp[511], (511 - 4) / 17);
            m_rgfc = new int[m_crun + 1];
            for (int i = 0; i < m_rgfc.Length; i++)
                m_rgfc[i] = BitConverter.ToInt32(fkp, i * 4);

            m_grppapx = new ParagraphPropertyExceptions[m_crun];
            for (int i = 0; i < m_crun; i++)
            {
                int bOffset = fkp[4 * (m_crun + 1) + i * 13] * 2;
                if (bOffset == 0)
                {
                    m_grppapx[i] = new ParagraphPropertyExceptions();
                    continue;
                }
                // PapxInFkp: cb, or 0 and then cb', followed by the istd and the grpprl.
                int cb = fkp[bOffset];
                int start = bOffset + 1;
                int length = cb * 2 - 1;
                if (cb == 0)
                {
                    length = fkp[bOffset + 1] * 2;
                    start++;
                }
                length = Math.Max(0, Math.Min(length, 511 - start));
                byte[] papx = new byte[length];
                Array.Copy(fkp, start, papx, 0, length);
                m_grppapx[i] = length >= 2 ? new ParagraphPropertyExceptions(papx, dataStream) : new ParagraphPropertyExceptions();
            }
        }

        /// <summary>The PAPX pages named by the PlcBtePapx of the table stream.</summary>
        public static List<FormattedDiskPagePAPX> GetAllPAPXFKPs(FileInformationBlock fib, InternalFileStream wordStream, InternalFileStream tableStream, InternalFileStream dataStream)
        {
            List<FormattedDiskPagePAPX> pages = new List<FormattedDiskPagePAPX>(100);
            byte[] plcfbte = new byte[fib.lcbPlcfBtePapx];
            tableStream.Read(plcfbte, 0, plcfbte.Length, (int)fib.fcPlcfBtePapx);

            // n + 1 FCs, then n PnFkpPapx page numbers.
            for (int i = ((((int)fib.lcbPlcfBtePapx - 4) / 8) + 1) * 4; i + 4 <= plcfbte.Length; i += 4)
            {
                int offset = (BitConverter.ToInt32(plcfbte, i) & 0x3FFFFF) * 512;
                pages.Add(new FormattedDiskPagePAPX(wordStream, offset, dataStream));
            }
            return pages;
        }
    }
}
