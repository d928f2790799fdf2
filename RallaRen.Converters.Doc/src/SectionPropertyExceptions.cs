/*
 * Turns section records of a binary Word document into wordprocessing section properties.
 * SectionDescriptor and BreakDescriptor each read one fixed-size entry at the reader's current
 * position, 12 and 6 bytes, leaving the position after it. The SEPX keeps its sprms from the
 * PropertyExceptions base and maps the page size and margin ones onto a PageSize and a PageMargin.
 */
using System;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>A Sed ([MS-DOC] 2.8.26): where the SEPX of a section lies in the WordDocument stream.</summary>
    internal class SectionDescriptor : PlexElement
    {
        public short fn;
        public int fcSepx;
        public short fnMpr;
        public int fcMpr;

        public SectionDescriptor(InternalFileReader reader)
        {
            fn = reader.ReadInt16();
            fcSepx = reader.ReadInt32();
            fnMpr = reader.ReadInt16();
            fcMpr = reader.ReadInt32();
        }
    }

    /// <summary>A Tbkd ([MS-DOC] 2.9.309): a text box break in the PlcfTxbxBkd.</summary>
    internal class BreakDescriptor : PlexElement
    {
        public short itxbxs;
        public short dcpDepend;
        public short flags;

        public BreakDescriptor(InternalFileReader reader)
        {
            itxbxs = reader.ReadInt16();
            dcpDepend = reader.ReadInt16();
            flags = reader.ReadInt16();
        }
    }

    /// <summary>A SEPX ([MS-DOC] 2.9.253): the section properties (page size and margins).</summary>
    internal class SectionPropertyExceptions : PropertyExceptions
    {
        public SectionPropertyExceptions(byte[] bytes)
            : base(bytes)
        {
        }

        public SectionProperties ParseSectionProperties()
        {
            PageSize size = new PageSize();
            PageMargin margin = new PageMargin();
            // Sprms are applied in order, so when an opcode repeats the last one wins; opcodes not
            // listed are ignored.
            foreach (SinglePropertyModifier sprm in m_grpprl)
            {
                switch (sprm.OpCode)
                {
                    case SinglePropertyModifier.OperationCode.sprmSXaPage:
                        // Page width, page height and the left and right margins are read as
                        // unsigned 16-bit values, the top and bottom margins as signed ones, so
                        // 0xFFFF is 65535 here but -1 for a top margin.
                        size.Width = BitConverter.ToUInt16(sprm.Arguments, 0);
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSYaPage:
                        size.Height = BitConverter.ToUInt16(sprm.Arguments, 0);
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSBOrientation:
                        // Only an argument of 2 gives landscape; any other value, including 1,
                        // gives portrait.
                        size.Orient = sprm.Arguments[0] == 2 ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSDxaLeft:
                        margin.Left = BitConverter.ToUInt16(sprm.Arguments, 0);
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSDxaRight:
                        margin.Right = BitConverter.ToUInt16(sprm.Arguments, 0);
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSDyaTop:
                        margin.Top = BitConverter.ToInt16(sprm.Arguments, 0);
                        break;
                    case SinglePropertyModifier.OperationCode.sprmSDyaBottom:
                        margin.Bottom = BitConverter.ToInt16(sprm.Arguments, 0);
                        break;
                }
            }
            SectionProperties properties = new SectionProperties();
            // Each element is appended only when a sprm set one of its attributes, so an SEPX
            // without these sprms yields an empty SectionProperties.
            if (size.HasAttributes)
                properties.Append(size);
            if (margin.HasAttributes)
                properties.Append(margin);
            return properties;
        }
    }
}
