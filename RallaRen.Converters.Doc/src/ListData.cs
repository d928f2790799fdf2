/*
 * Reads the list tables of a binary Word document field by field from a shared reader, so each
 * constructor leaves the position just past its record: 28 bytes for an LSTF, 16 for an LFO, and
 * for an LVL its fixed part plus two grpprls and the number text. The level and override arrays
 * are only sized here, not filled.
 */
using System;
using System.Text;

namespace RallaRen
{
    /// <summary>An LSTF ([MS-DOC] 2.9.144): one list of the PlfLst, with its levels read after all LSTFs.</summary>
    internal class ListData
    {
        public int lsid;
        public int tplc;
        public short[] rgistd = new short[9];
        public bool fSimpleList;
        public bool fAutoNum;
        public bool fHybrid;
        public ListLevel[] rglvl;

        public ListData(InternalFileReader reader, int length)
        {
            lsid = reader.ReadInt32();
            tplc = reader.ReadInt32();
            for (int i = 0; i < rgistd.Length; i++)
                rgistd[i] = reader.ReadInt16();
            byte flags = reader.ReadByte();
            fSimpleList = (flags & 0x01) != 0;
            fAutoNum = (flags & 0x04) != 0;
            fHybrid = (flags & 0x10) != 0;
            reader.ReadByte(); // grfhic
            // A simple list gets one level slot and any other list nine; every slot starts null.
            rglvl = new ListLevel[fSimpleList ? 1 : 9];
        }
    }

    /// <summary>An LVL ([MS-DOC] 2.9.150): an LVLF, the paragraph and run properties, and the number text.</summary>
    internal class ListLevel
    {
        public int iStartAt;
        public byte nfc;
        public byte jc;
        public byte ixchFollow;
        public byte[] rgbxchNums;
        public ParagraphPropertyExceptions grpprlPapx;
        public CharacterPropertyExceptions grpprlChpx;
        public string xst;

        public ListLevel(InternalFileReader reader, int length)
        {
            iStartAt = reader.ReadInt32();
            nfc = reader.ReadByte();
            // Only the low two bits of this byte hold the alignment; the other flags in it are
            // dropped.
            jc = (byte)(reader.ReadByte() & 0x03);
            rgbxchNums = reader.ReadBytes(9);
            ixchFollow = reader.ReadByte();
            reader.ReadInt32(); // dxaIndentSav
            reader.ReadInt32(); // unused
            // The CHPX length is read before the PAPX length, yet the PAPX bytes come first after
            // the fixed part, so the two reads below must keep this order.
            byte cbGrpprlChpx = reader.ReadByte();
            byte cbGrpprlPapx = reader.ReadByte();
            reader.ReadBytes(2); // ilvlRestartLim, grfhic
            grpprlPapx = new ParagraphPropertyExceptions();
            // These bytes are a bare sprm list with no istd in front, so they are parsed by the
            // base class and moved into an empty PAPX.
            grpprlPapx.m_grpprl = new PropertyExceptions(reader.ReadBytes(cbGrpprlPapx)).m_grpprl;
            grpprlChpx = new CharacterPropertyExceptions(reader.ReadBytes(cbGrpprlChpx));
            int cch = reader.ReadUInt16();
            // cch counts UTF-16 units, so a 3-character number text reads 6 bytes.
            xst = Encoding.Unicode.GetString(reader.ReadBytes(cch * 2));
        }
    }

    /// <summary>An LFO ([MS-DOC] 2.9.131): a list instance of the PlfLfo; its overrides follow all LFOs.</summary>
    internal class NumElement
    {
        public int lsid;
        public byte clfolvl;
        public byte ibstFltAutoNum;
        public OverrideLevelList[] rgLfoLvl;

        public NumElement(InternalFileReader reader, int length)
        {
            lsid = reader.ReadInt32();
            reader.ReadBytes(8); // unused1, unused2
            clfolvl = reader.ReadByte();
            ibstFltAutoNum = reader.ReadByte();
            reader.ReadBytes(2); // grfhic, unused3
            // One empty slot per override level, e.g. clfolvl 2 gives two null entries.
            rgLfoLvl = new OverrideLevelList[clfolvl];
        }
    }
}
