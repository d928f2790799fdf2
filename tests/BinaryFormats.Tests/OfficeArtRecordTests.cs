/*
 * Parses OfficeArt records from a sample deck and from hand-built bytes. One test walks the deck's
 * record stream and checks the slide's shape tree, properties, text and lazily extracted client
 * data. The other builds a blip store entry and a compressed metafile blip byte by byte and checks
 * the bytes they yield.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RallaRen;
using Xunit;
using Record = RallaRen.Record;

namespace BinaryFormats.Tests
{
    public class OfficeArtRecordTests
    {
        /// <summary>
        /// Searches depth first and returns the first record of the given type in record or its
        /// descendants, or null when none matches.
        /// </summary>
        private static Record Find(Record record, ushort type)
        {
            if (record.RecordType == type)
                return record;
            return record.Children.Select(c => Find(c, type)).FirstOrDefault(r => r != null);
        }

        [Fact]
        public void ParsesTheShapesOfASlide()
        {
            InternalFileReader reader = new InternalFileReader(CompoundFileReaderTests.Open("deck.ppt").RetrieveInternalFileStream("PowerPoint Document"));
            Record record, drawingGroup = null, master = null, slide = null;
            // ParseRecord returns null at the end of the stream; drawingGroup keeps the first
            // match found, while master and slide keep the last top-level record of their types.
            while ((record = OfficeRecordManager.ParseRecord(reader)) != null)
            {
                drawingGroup = drawingGroup ?? Find(record, 0xF000);
                master = record.RecordType == 0x03F8 ? record : master;
                slide = record.RecordType == 0x03EE ? record : slide;
            }

            Assert.NotNull(Assert.IsType<DrawingGroup>(drawingGroup).GetChild<BStoreContainer>());
            GroupContainer group = ((DrawingGroupContainer)Find(slide, 0xF002)).GetChild<GroupContainer>();
            // The group's first shape container holds the group's own shape, flagged as a group.
            Assert.True(((ShapeContainer)group.Children[0]).GetChild<Shape>().ShapeIsGroup);
            ShapeContainer textBox = group.GetChildren<ShapeContainer>()[1];
            Assert.Equal(1, textBox.Z_Index);
            // Two levels up are the group container and then the drawing container.
            Assert.IsType<DrawingGroupContainer>(textBox.Parent.Parent);
            Assert.Equal(3073, textBox.GetChild<Shape>().ShapeId);
            Assert.Contains(textBox.ExtractProperties(), p => p.pid == ShapePropertyId.lTxid);
            FillStyleProperties fill = new FillStyleProperties();
            // The fill booleans come packed in one property value, and both the use bit and the
            // value bit of fFilled must be set.
            fill.ExtractProperties(textBox.ExtractProperties().First(p => p.pid == ShapePropertyId.fillStyleBooleans).op);
            Assert.True(fill.UseFFilled && fill.FFilled);
            // A host record of another assembly, found through its attribute.
            Assert.Equal("Hello slide text", textBox.GetChild<ClientTextBoxRecord>().GetChild<TextCharsAtomRecord>().Text);

            ClientDataRecord clientData = ((ShapeContainer)Find(master, 0xF011).Parent).GetChild<ClientDataRecord>();
            Assert.Empty(clientData.Children);
            // The client data's children stay empty until ExtractChildren parses them.
            clientData.ExtractChildren();
            Assert.Single(clientData.Children);
        }

        private static byte[] Header(int versionAndInstance, int type, int length)
        {
            return BitConverter.GetBytes((ushort)versionAndInstance).Concat(BitConverter.GetBytes((ushort)type)).Concat(BitConverter.GetBytes(length)).ToArray();
        }

        [Fact]
        public void ReadsEmbeddedAndDeflatedBlips()
        {
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
            // 33 zero bytes come before the image bytes, and only the image bytes are expected
            // back as ImageBytes.
            byte[] pngBlip = Header(0x6E1 << 4, 0xF01E, 33 + png.Length).Concat(new byte[33]).Concat(png).ToArray(); // two ids
            byte[] bse = new byte[36];
            bse[0] = (byte)BlipStoreEntryRecord.BlipType.msoblipPNG;
            // The store's length covers the entry's 8-byte header, its 36-byte body and the blip.
            byte[] store = Header(0xF | 1 << 4, 0xF001, 8 + 36 + pngBlip.Length).Concat(Header(2, 0xF007, 36 + pngBlip.Length)).Concat(bse).Concat(pngBlip).ToArray();

            BStoreContainer container = (BStoreContainer)OfficeRecordManager.ParseRecord(new BinaryReader(new MemoryStream(store)));
            BlipStoreEntryRecord entry = container.GetChildren<BlipStoreEntryRecord>().Single();
            Assert.Equal(BlipStoreEntryRecord.BlipType.Png, entry.m_btWin32);
            Assert.Equal(png, ((OfficeBlip)entry.m_blip).ImageBytes);

            byte[] emf = Encoding.ASCII.GetBytes(" EMF metafile body EMF metafile body");
            MemoryStream deflated = new MemoryStream();
            // DeflateStream writes raw deflate data, so the two zlib header bytes are written
            // first by hand; leaving deflated open keeps it usable after the deflater is disposed,
            // which flushes it.
            deflated.Write(new byte[] { 0x78, 0x9C }, 0, 2); // zlib header
            using (DeflateStream deflater = new DeflateStream(deflated, CompressionMode.Compress, true))
                deflater.Write(emf, 0, emf.Length);
            byte[] metaHeader = new byte[34];
            // The compressed length goes at offset 28 of the 34-byte metafile header.
            BitConverter.GetBytes((int)deflated.Length).CopyTo(metaHeader, 28);
            byte[] emfBlip = Header(0x3D4 << 4, 0xF01A, 16 + 34 + (int)deflated.Length).Concat(new byte[16]).Concat(metaHeader).Concat(deflated.ToArray()).ToArray();

            MetaFileBlip metafile = (MetaFileBlip)OfficeRecordManager.ParseRecord(new BinaryReader(new MemoryStream(emfBlip)));
            Assert.Equal(emf, metafile.Decrompress());
            // The mask 0xE000 selects the top three bits; 0xE123 & 0xE000 is 0xE000, which shifted
            // down by 13 gives 7.
            Assert.Equal(7, BitmaskParser.GetAsInt(0xE123, 0xE000));
        }
    }
}
