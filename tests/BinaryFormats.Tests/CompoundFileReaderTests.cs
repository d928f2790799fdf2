/*
 * Opens sample compound files from the test output's data folder and checks the reader's stream
 * listing, lookups and reads. The cases are the small streams of a Word file, the workbook stream
 * of a spreadsheet, refusals of unknown streams and bad input, and a large PowerPoint stream read
 * at an offset. Open and ReadAll are shared with the other test classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class CompoundFileReaderTests
    {
        internal static CompoundFileReader Open(string name)
        {
            return new CompoundFileReader(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name)));
        }

        internal static byte[] ReadAll(InternalFileStream stream)
        {
            // The buffer is sized from the stream's Length and filled by a single Read call.
            byte[] data = new byte[stream.Length];
            stream.Read(data);
            return data;
        }

        [Fact]
        public void ReadsTheStreamsOfAWordFileFromTheMiniStream()
        {
            CompoundFileReader reader = Open("hello.doc");

            Assert.Contains("\\WordDocument", reader.GetAllStreamPaths());
            Assert.Contains("\\1Table", reader.GetAllStreamPaths());
            // An embedded formula: streams in storages, named by their storage path.
            string ole = reader.GetAllStreamPaths().Single(p => p.StartsWith("\\ObjectPool\\") && p.EndsWith("\\Equation Native"));
            // Root, ObjectPool, the object's storage and the stream itself are set apart by three
            // separators.
            Assert.Equal(3, ole.Count(c => c == '\\'));
            Assert.NotEqual(0, reader.RetrieveInternalFileStream(ole).Length);
            // Looked up without the leading backslash that the listing shows.
            byte[] word = ReadAll(reader.RetrieveInternalFileStream("WordDocument"));
            Assert.Equal(0xA5EC, BitConverter.ToUInt16(word, 0)); // FIB wIdent
            // The text is searched in both a single-byte and a UTF-16 decoding, since the file may
            // store it either way.
            string text = Encoding.GetEncoding(1252).GetString(word) + Encoding.Unicode.GetString(word);
            Assert.Contains("Hello compound world", text);
        }

        [Fact]
        public void ReadsTheWorkbookStreamAndRefusesMissingStreams()
        {
            CompoundFileReader reader = Open("sheet.xls");

            InternalFileReader workbook = new InternalFileReader(reader.RetrieveInternalFileStream("\\workbook"));
            Assert.Equal(0x0809, workbook.ReadUInt16()); // BOF
            // ReadBytes(4, 2) takes the two bytes after the record's two-byte id and two-byte
            // length.
            Assert.Equal(0x0600, BitConverter.ToUInt16(workbook.ReadBytes(4, 2), 0)); // BIFF8
            Assert.Throws<CompoundFileException>(() => reader.RetrieveInternalFileStream("Book"));
            // A kilobyte of zeros has no valid header, so construction throws.
            Assert.Throws<CompoundFileException>(() => new CompoundFileReader(new MemoryStream(new byte[1024])));
        }

        [Fact]
        public void ReadsAStreamOfRegularSectors()
        {
            CompoundFileReader reader = Open("deck.ppt");

            // The current user atom points at the last edit, deep in the document stream.
            InternalFileStream user = reader.RetrieveInternalFileStream("Current User");
            byte[] offset = new byte[4];
            // The last argument is the position in the stream, so this reads the four bytes at
            // position 16 into offset.
            user.Read(offset, 0, 4, 16);
            InternalFileStream document = reader.RetrieveInternalFileStream("\\PowerPoint Document");
            Assert.True(document.Length >= 4096);
            byte[] header = new byte[4];
            document.Read(header, 0, 4, BitConverter.ToInt32(offset, 0));
            Assert.Equal(0x0FF5, BitConverter.ToUInt16(header, 2)); // UserEditAtom
        }
    }
}
