/*
 * Turns a grpprl byte array into a list of property changes. PropertyExceptions walks the bytes,
 * reading a two-byte sprm and then asking OperandSize how many operand bytes follow and how many
 * length bytes sit before them. It copies each operand into a SinglePropertyModifier, which splits
 * the sprm into its opcode and sgc type. Parsing stops at the first sprm whose operand would run
 * past the end, keeping those already read. OperationCode names the sprm values the converters
 * read, but a sprm missing from it is still kept under its raw value.
 */
using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// A Prl ([MS-DOC] 2.2.5.2): a sprm (the property to change) and its operand.
    /// </summary>
    public class SinglePropertyModifier
    {
        /// <summary>The sgc bits of a sprm: what kind of properties it changes.</summary>
        public enum SprmType
        {
            PAP = 1,
            CHP = 2,
            PIC = 3,
            SEP = 4,
            TAP = 5,
        }

        /// <summary>The sprms the converters read ([MS-DOC] 2.6).</summary>
        public enum OperationCode : ushort
        {
            // Character properties
            sprmCFBold = 0x0835,
            sprmCFItalic = 0x0836,
            sprmCFStrike = 0x0837,
            sprmCFVanish = 0x083C,
            sprmCKul = 0x2A3E,
            sprmCIstd = 0x4A30,
            sprmCHps = 0x4A43,
            sprmCRgFtc0 = 0x4A4F,
            sprmCRgFtc1 = 0x4A50,
            sprmCRgFtc2 = 0x4A51,
            sprmCCv = 0x6870,
            sprmCPicLocation = 0x6A03,

            // Paragraph properties
            sprmPJc80 = 0x2403,
            sprmPFPageBreakBefore = 0x2407,
            sprmPIlvl = 0x260A,
            sprmPFInTable = 0x2416,
            sprmPFTtp = 0x2417,
            sprmPFBiDi = 0x2441,
            sprmPFInnerTableCell = 0x244B,
            sprmPFInnerTtp = 0x244C,
            sprmPFDyaBeforeAuto = 0x245B,
            sprmPFDyaAfterAuto = 0x245C,
            sprmPJc = 0x2461,
            sprmPShd80 = 0x442D,
            sprmPDxcRight = 0x4455,
            sprmPDxcLeft = 0x4456,
            sprmPDxcLeft1 = 0x4457,
            sprmPIlfo = 0x460B,
            sprmPNest80 = 0x4610,
            sprmPNest = 0x465F,
            sprmPDyaLine = 0x6412,
            sprmPBrcTop80 = 0x6424,
            sprmPBrcLeft80 = 0x6425,
            sprmPBrcBottom80 = 0x6426,
            sprmPBrcRight80 = 0x6427,
            sprmPHugePapx = 0x6646,
            sprmPItap = 0x6649,
            /// <summary>sprmPDtap: a change of the table depth.</summary>
            sprmPItapEx = 0x664A,
            sprmPTableProps = 0x646B,
            sprmPDxaRight80 = 0x840E,
            sprmPDxaLeft80 = 0x840F,
            sprmPDxaLeft180 = 0x8411,
            sprmPDxaRight = 0x845D,
            sprmPDxaLeft = 0x845E,
            sprmPDxaLeft1 = 0x8460,
            sprmPDyaBefore = 0xA413,
            sprmPDyaAfter = 0xA414,
            sprmPChgTabsPapx = 0xC60D,
            sprmPShd = 0xC64D,
            sprmPBrcTop = 0xC64E,
            sprmPBrcLeft = 0xC64F,
            sprmPBrcBottom = 0xC650,
            sprmPBrcRight = 0xC651,

            // Table properties
            sprmTFCantSplit90 = 0x3403,
            sprmTTableHeader = 0x3404,
            sprmTFCantSplit = 0x3466,
            /// <summary>sprmTJc90: the row's justification.</summary>
            sprmTJcRow = 0x5400,
            sprmTJc = 0x548A,
            sprmTIstd = 0x563A,
            sprmTIpgp = 0x7469,
            sprmTDyaRowHeight = 0x9407,
            sprmTTableBorders80 = 0xD605,
            sprmTDefTable = 0xD608,
            sprmTDefTableShd = 0xD612,
            sprmTTableBorders = 0xD613,
            sprmTVertAlign = 0xD62C,
            sprmTCellPadding = 0xD632,
            sprmTCellWidth = 0xD635,
            sprmTIstdPermute = 0xD663,
            sprmTWidthBefore = 0xF617,
            sprmTWidthAfter = 0xF618,
            sprmTWidthIndent = 0xF661,

            // Section properties
            sprmSBOrientation = 0x301D,
            sprmSXaPage = 0xB01F,
            sprmSYaPage = 0xB020,
            sprmSDxaLeft = 0xB021,
            sprmSDxaRight = 0xB022,
            sprmSDyaTop = 0x9023,
            sprmSDyaBottom = 0x9024,
        }

        public SinglePropertyModifier(ushort sprm, byte[] arguments)
        {
            // The cast keeps any sprm value, so an unnamed sprm still carries its number and its
            // operand.
            OpCode = (OperationCode)sprm;
            // The sgc field is bits 10 to 12, so 0x0835 >> 10 gives 2 (CHP) and 0x2403 >> 10 gives
            // 9, masked to 1 (PAP). The results 0, 6 and 7 have no name in SprmType.
            Type = (SprmType)(sprm >> 10 & 0x7);
            Arguments = arguments;
        }

        public OperationCode OpCode { get; private set; }

        public SprmType Type { get; private set; }

        /// <summary>The operand.</summary>
        public byte[] Arguments { get; private set; }

        /// <summary>
        /// The size of the operand after the sprm, from its spra bits; a variable operand
        /// (spra 6) starts with its length, two bytes long for sprmTDefTable.
        /// </summary>
        internal static int OperandSize(ushort sprm, byte[] grpprl, int pos, out int lengthBytes)
        {
            lengthBytes = 0;
            // The spra field is the top three bits. For example 0x6412 >> 13 is 3, a four-byte
            // operand, and 0xC64D >> 13 is 6, a variable one.
            switch (sprm >> 13)
            {
                case 0:
                case 1: return 1;
                case 2:
                case 4:
                case 5: return 2;
                case 3: return 4;
                case 7: return 3;
                default:
                    if (sprm == (ushort)OperationCode.sprmTDefTable)
                    {
                        // cb counts the bytes after it, plus one.
                        lengthBytes = 2;
                        // A cb of 10 gives 9 operand bytes. A cb of 0 gives -1, which makes the
                        // caller stop. Fewer than two bytes left gives 0.
                        return pos + 2 <= grpprl.Length ? BitConverter.ToUInt16(grpprl, pos) - 1 : 0;
                    }
                    lengthBytes = 1;
                    // The one-byte length counts the operand bytes exactly. If the grpprl ends
                    // here, 0 is returned and the caller's bounds check stops the loop.
                    return pos < grpprl.Length ? grpprl[pos] : 0;
            }
        }
    }

    /// <summary>
    /// A grpprl: the property changes of a character, paragraph, section or table exception.
    /// </summary>
    public class PropertyExceptions
    {
        /// <summary>
        /// The modifiers are kept in the order of their bytes, and a sprm that appears twice is
        /// kept twice.
        /// </summary>
        public List<SinglePropertyModifier> m_grpprl;

        public PropertyExceptions()
        {
            m_grpprl = new List<SinglePropertyModifier>();
        }

        public PropertyExceptions(byte[] bytes)
            : this()
        {
            int pos = 0;
            // Two bytes are needed to read a sprm, so a single trailing byte is ignored.
            while (pos + 2 <= bytes.Length)
            {
                ushort sprm = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                int lengthBytes;
                int size = SinglePropertyModifier.OperandSize(sprm, bytes, pos, out lengthBytes);
                // The length prefix is skipped so the copy starts at the operand itself.
                pos += lengthBytes;
                // A grpprl cut short keeps the sprms before the break.
                if (size < 0 || pos + size > bytes.Length)
                    break;
                // Each modifier gets its own array, holding only its operand and not the whole
                // grpprl.
                byte[] arguments = new byte[size];
                Array.Copy(bytes, pos, arguments, 0, size);
                m_grpprl.Add(new SinglePropertyModifier(sprm, arguments));
                pos += size;
            }
        }
    }
}
