using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class XlsRecordTests
    {
        [Fact]
        public void ReadsTheCellsOfAWorkbook()
        {
            InternalFileReader reader = new InternalFileReader(CompoundFileReaderTests.Open("sheet.xls").RetrieveInternalFileStream("Workbook"));
            List<BiffRecord> records = new List<BiffRecord>();
            // Records are read until the stream ends, so no trailing bytes may remain.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
                records.Add(BiffRecordIdToClassType.ReadRecord(reader));

            BOUNDSHEET sheet = records.OfType<BOUNDSHEET>().Single();
            Assert.Equal("sheet", sheet.SheetName);
            // Excluding the workbook globals BOF leaves the single worksheet BOF.
            Assert.Equal(DocumentType.Worksheet, ((BOF)records.Single(r => r is BOF && ((BOF)r).DocumentType != DocumentType.Workbook)).DocumentType);
            SST sst = records.OfType<SST>().Single();
            // StringList is filled only by ExtractData.
            sst.ExtractData();
            Assert.Equal(new[] { "Name", "Qty", "Apple", "Pear" }, sst.StringList);
            LABELSST pear = records.OfType<LABELSST>().Single(c => c.RowIndex == 2 && c.ColumnIndex == 0);
            Assert.Equal("Pear", sst.StringList[(int)pear.SSTIndex]);
            Assert.Equal(new object[] { 3, 5 }, records.OfType<RK>().Select(c => c.Value));
            Assert.Equal("Arial", records.OfType<FONT>().First().FontName);
        }

        [Fact]
        public void ReadsSharedStringsSplitOverContinueRecords()
        {
            // Two strings; the second, 16-bit "héllo", breaks after "hé" and goes on 8-bit.
            byte[] sst = { 0xFC, 0x00, 20, 0, 2, 0, 0, 0, 2, 0, 0, 0, 2, 0, 0, (byte)'o', (byte)'k', 5, 0, 1, (byte)'h', 0, 0xE9, 0 };
            // The CONTINUE body starts with a fresh option byte; 0 makes the remaining "llo"
            // 8-bit.
            byte[] next = { 0x3C, 0x00, 4, 0, 0, (byte)'l', (byte)'l', (byte)'o' };
            InternalFileReader reader = new InternalFileReader(new MemoryStream(sst.Concat(next).ToArray()));

            SST table = (SST)BiffRecordIdToClassType.ReadRecord(reader);
            // Continuation data must be added before ExtractData to complete the split string.
            table.AddExtensionData(new MemoryStream(((CONTINUE)BiffRecordIdToClassType.ReadRecord(reader)).ContinueData));
            table.ExtractData();

            Assert.Equal(new[] { "ok", "h\u00e9llo" }, table.StringList);
        }
    }
}
