/*
 * Reads a sample Word file's low-level structures by hand: the FIB, the piece table in the table
 * stream's Clx that locates and decodes the first piece's text, and the shape behind a floating
 * rectangle. A second test checks how PropertyExceptions splits a grpprl into sprms.
 */
using System;
using System.Linq;
using System.Text;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class DocRecordTests
    {
        [Fact]
        public void ReadsTheFibAndFindsTheTextThroughTheClx()
        {
            CompoundFileReader file = CompoundFileReaderTests.Open("hello.doc");
            InternalFileStream word = file.RetrieveInternalFileStream("WordDocument");
            FileInformationBlock fib = new FileInformationBlock(new InternalFileReader(word));
            Assert.True(fib.nFib >= FileInformationBlock.Version.Word97);
            // Set, so the Clx is read from the 1Table stream below.
            Assert.True(fib.fWhichTblStm);

            // Clx: Prc entries (0x01), then the Pcdt (0x02) holding the PlcPcd.
            byte[] clx = new InternalFileReader(file.RetrieveInternalFileStream("1Table")).ReadBytes(fib.fcClx, (int)fib.lcbClx);
            int pos = 0;
            // Each Prc entry is a type byte, a two-byte size and that many bytes, so pos moves on
            // by 3 + size.
            while (clx[pos] == 0x01)
                pos += 3 + BitConverter.ToInt16(clx, pos + 1);
            Assert.Equal(0x02, clx[pos]);
            // After the type byte and the four-byte length, the PlcPcd holds n+1 four-byte CPs and
            // n eight-byte piece descriptors, so its length is 4 + 12n; a length of 28 gives 2
            // pieces.
            int pieces = (BitConverter.ToInt32(clx, pos + 1) - 4) / 12;
            // The last CP must reach at least the end of the main text.
            Assert.True(BitConverter.ToInt32(clx, pos + 5 + pieces * 4) >= fib.ccpText);
            // The first descriptor follows the pieces+1 CPs, and its fc sits two bytes into it.
            uint fc = BitConverter.ToUInt32(clx, pos + 5 + (pieces + 1) * 4 + 2);
            // Bit 30 marks 8-bit text, whose byte position is the remaining bits divided by two.
            bool compressed = (fc & 0x40000000) != 0;
            byte[] text = new byte[60];
            word.Read(text, 0, text.Length, (int)(compressed ? (fc & 0x3FFFFFFF) / 2 : fc));
            Assert.Contains("Hello compound world", compressed ? Encoding.ASCII.GetString(text) : Encoding.Unicode.GetString(text));

            // The floating rectangle: its FSPA (after two CPs) names the shape of the drawing.
            byte[] spa = new InternalFileReader(file.RetrieveInternalFileStream("1Table")).ReadBytes(fib.fcPlcSpaMom, (int)fib.lcbPlcSpaMom);
            OfficeDrawingContent drawings = new OfficeDrawingContent(fib, file.RetrieveInternalFileStream("1Table"));
            Assert.NotNull(drawings.DrawingGroupData);
            ShapeContainer shape = drawings.GetShapeContainer(BitConverter.ToInt32(spa, 8));
            // The shape record's Instance holds its shape type.
            Assert.Equal(ShapeTypes.Rectangle, (ShapeTypes)shape.GetChild<Shape>().Instance);
        }

        [Fact]
        public void SplitsAGrpprlByOperandSizes()
        {
            byte[] grpprl = { 0x35, 0x08, 0x01, 0x08, 0xD6, 0x04, 0x00, 1, 2, 3, 0x0D, 0xC6, 0x02, 9, 9, 0x43, 0x4A, 0x18, 0x00 };

            PropertyExceptions exceptions = new PropertyExceptions(grpprl);

            Assert.Equal(new[] { SinglePropertyModifier.OperationCode.sprmCFBold, SinglePropertyModifier.OperationCode.sprmTDefTable,
                SinglePropertyModifier.OperationCode.sprmPChgTabsPapx, SinglePropertyModifier.OperationCode.sprmCHps }, exceptions.m_grpprl.Select(s => s.OpCode).ToArray());
            Assert.Equal(new[] { 1, 3, 2, 2 }, exceptions.m_grpprl.Select(s => s.Arguments.Length).ToArray());
            // The table-definition sprm is classed as a table property.
            Assert.Equal(SinglePropertyModifier.SprmType.TAP, exceptions.m_grpprl[1].Type);
        }
    }
}
