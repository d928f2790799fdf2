/*
 * Turns an .xlsx stream into a fixed document in two passes. First the workbook is written as a
 * flow document into a compressed in-memory buffer while per-sheet info is collected. Then the
 * buffer is rewound and inflated into the flow document processor, which uses spreadsheet options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RallaRen.Converters
{
    public static class XlsXConverterInfo
    {
        public static readonly Type Type = typeof(XlsXConverter);
    }

    /// <summary>
    /// Converts an Excel workbook (.xlsx) into pages: the workbook becomes a flow document, held
    /// Deflate-compressed in memory, then laid out sheet by sheet.
    /// </summary>
    internal class XlsXConverter : Converter
    {
        public override DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(Stream inStm, DocumentConversion.RequestParameters rp, DocumentConversion.SourceDocumentProfile profile)
        {
            MemoryStream midStm = new MemoryStream();
            // Compression level 1 favours speed over size for this temporary buffer.
            DeflaterOutputStream zipStream = new DeflaterOutputStream(midStm, new Deflater(1));
            DateTime beginFlow = DateTime.Now;

            List<SpreadSheetInfo> spreadSheetInfoList = new List<SpreadSheetInfo>();
            // This pass fills spreadSheetInfoList, which the layout pass below needs, so it must
            // finish first.
            XlsXToFlowDocument.ConvertToFlowDocument(inStm, zipStream, spreadSheetInfoList);
            Logger.Debug("flow processing time : " + (DateTime.Now - beginFlow));

            zipStream.Flush();
            // Finish writes the remaining compressed data and the stream end without closing
            // midStm; skipping it leaves the inflater a truncated stream.
            zipStream.Finish();
            // Rewinds so the inflater reads the buffer from its first byte.
            midStm.Seek(0, SeekOrigin.Begin);
            using (InflaterInputStream fds = new InflaterInputStream(midStm, new Inflater()))
            {
                return FlowDocumentProcessor.ConvertToFixedDocument(fds, FlowDocumentProcessor.PredefinedProcessingOptions.SpreadSheet, spreadSheetInfoList);
            }
        }
    }
}
