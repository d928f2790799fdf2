using System;

namespace RallaRen
{
    /// <summary>
    /// The File Information Block at the start of the WordDocument stream ([MS-DOC] 2.5.1):
    /// the version, the flags, the text lengths and the places of the structures in the table
    /// stream.
    /// </summary>
    public class FileInformationBlock
    {
        /// <summary>nFib values of the Word versions the converter tells apart.</summary>
        public static class Version
        {
            public const ushort Word60 = 0x0065;
            public const ushort Word95 = 0x0068;
            public const ushort Word97 = 0x00C1;
        }

        private const int FcLcbStart = 154;

        public ushort nFib;
        public ushort nFibNew;
        public bool fEncrypted;
        public bool fWhichTblStm;
        public int fcMin;
        public uint fcMac;
        public int ccpText, ccpFtn, ccpHdr, ccpAtn, ccpEdn;
        public uint fcStshf, lcbStshf;
        public uint fcPlcfSed, lcbPlcfSed;
        public uint fcPlcfBtePapx, lcbPlcfBtePapx;
        public uint fcPlcfBteChpx, lcbPlcfBteChpx;
        public uint fcSttbfFfn, lcbSttbfFfn;
        public uint fcSttbfBkmk, lcbSttbfBkmk;
        public uint fcPlcfBkf, lcbPlcfBkf;
        public uint fcPlcfBkl, lcbPlcfBkl;
        public uint fcClx, lcbClx;
        public uint fcPlcSpaMom, lcbPlcSpaMom;
        public uint fcDggInfo, lcbDggInfo;
        public uint fcPlfLst, lcbPlfLst;
        public uint fcPlfLfo, lcbPlfLfo;
        public uint fcPlcfTxbxBkd, lcbPlcfTxbxBkd;

        /// <summary>Reads the FIB from the reader's position (the start of the WordDocument stream).</summary>
        public FileInformationBlock(InternalFileReader reader)
        {
            byte[] fib = reader.ReadBytes(FcLcbStart);
            nFib = BitConverter.ToUInt16(fib, 2);
            ushort flags = BitConverter.ToUInt16(fib, 10);
            fEncrypted = (flags & 0x0100) != 0;
            fWhichTblStm = (flags & 0x0200) != 0;
            fcMin = BitConverter.ToInt32(fib, 24);
            fcMac = BitConverter.ToUInt32(fib, 28);
            // FibRgLw97 starts at 64.
            ccpText = BitConverter.ToInt32(fib, 76);
            ccpFtn = BitConverter.ToInt32(fib, 80);
            ccpHdr = BitConverter.ToInt32(fib, 84);
            ccpAtn = BitConverter.ToInt32(fib, 92);
            ccpEdn = BitConverter.ToInt32(fib, 96);

            // FibRgFcLcb: cbRgFcLcb pairs of fc and lcb, in the order of FibRgFcLcb97.
            int pairs = BitConverter.ToUInt16(fib, 152);
            byte[] fcLcb = reader.ReadBytes(pairs * 8);
            Func<int, uint> fc = i => i < pairs ? BitConverter.ToUInt32(fcLcb, i * 8) : 0;
            Func<int, uint> lcb = i => i < pairs ? BitConverter.ToUInt32(fcLcb, i * 8 + 4) : 0;
            fcStshf = fc(1); lcbStshf = lcb(1);
            fcPlcfSed = fc(6); lcbPlcfSed = lcb(6);
            fcPlcfBteChpx = fc(12); lcbPlcfBteChpx = lcb(12);
            fcPlcfBtePapx = fc(13); lcbPlcfBtePapx = lcb(13);
            fcSttbfFfn = fc(15); lcbSttbfFfn = lcb(15);
            fcSttbfBkmk = fc(21); lcbSttbfBkmk = lcb(21);
            fcPlcfBkf = fc(22); lcbPlcfBkf = lcb(22);
            fcPlcfBkl = fc(23); lcbPlcfBkl = lcb(23);
            fcClx = fc(33); lcbClx = lcb(33);
            fcPlcSpaMom = fc(40); lcbPlcSpaMom = lcb(40);
            fcDggInfo = fc(50); lcbDggInfo = lcb(50);
            fcPlfLst = fc(73); lcbPlfLst = lcb(73);
            fcPlfLfo = fc(74); lcbPlfLfo = lcb(74);
            fcPlcfTxbxBkd = fc(75); lcbPlcfTxbxBkd = lcb(75);

            // cswNew and FibRgCswNew, whose first field is nFibNew.
            if (reader.BaseStream.Length - reader.BaseStream.Position >= 4 && reader.ReadUInt16() > 0)
                nFibNew = reader.ReadUInt16();
        }
    }
}
