/*
 * Converts an XLS stream into a fixed document in two stages. XlsToFlowDocument writes flow output
 * through a level-1 (fastest) deflate stream into memory and fills a list of sheet info. The
 * buffer is then inflated and passed, with that list, to FlowDocumentProcessor using the
 * spreadsheet options.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Diagnostics;
using DocNS = RallaRen.DocumentConversion;

namespace RallaRen.Converters
{
    public static class XlsConverterInfo
    {
        public static readonly Type Type = typeof(XlsConverter);
    }

    internal class XlsConverter : Converter
    {
        public override DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(Stream inStm, DocumentConversion.RequestParameters rp, DocumentConversion.SourceDocumentProfile profile)
        {
            MemoryStream midStm = new MemoryStream();
            DeflaterOutputStream zipStream = new DeflaterOutputStream(midStm, new Deflater(1));
            DateTime beginFlow = DateTime.Now;

            List<SpreadSheetInfo> spreadSheetInfoList = new List<SpreadSheetInfo>();
            XlsToFlowDocument.ConvertToFlowDocument(inStm, zipStream, spreadSheetInfoList);
            Logger.Debug("flow processing time : " + (DateTime.Now - beginFlow));
            
            // Finish writes the compressed data still held by the deflater, so the inflater reads
            // a complete stream. The rewind is needed because writing left midStm at its end.
            zipStream.Flush();
            zipStream.Finish();
            midStm.Seek(0, SeekOrigin.Begin);
            using (InflaterInputStream fds = new InflaterInputStream(midStm, new Inflater()))
            {
                return FlowDocumentProcessor.ConvertToFixedDocument(fds, FlowDocumentProcessor.PredefinedProcessingOptions.SpreadSheet, spreadSheetInfoList);
            }
        }
    }
}
