/*
 * Converts a legacy Word binary document into a fixed-layout document in two stages.
 * ConvertToFlowDocument first writes an intermediate flow document into a memory stream, and
 * FlowDocumentProcessor then lays it out using processing options chosen during that first stage.
 * When the binary parser rejects the input for a missing magic number, the input is rewound and
 * checked for an RTF signature, and RTF input goes through the RTF converter instead.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using RallaRen.LayoutEngine;

namespace RallaRen.Converters
{
    public static class DocConverterInfo
    {
        public static readonly Type Type = typeof(DocConverter);
    }

    internal class DocConverter : Converter
    {
        public override DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(System.IO.Stream inStm, DocumentConversion.RequestParameters rp, DocumentConversion.SourceDocumentProfile profile)
        {
            FlowDocumentProcessingOptions pageOptions;
            // The using block disposes the intermediate memory stream once the fixed document has
            // been produced, so the processor must finish reading it inside the block.
            using (var intermediateDocument = ConvertToFlowDocument(inStm, rp, out pageOptions))
            {
                var p = new FlowDocumentProcessor();
                return p.Convert2FixedDocument(intermediateDocument, pageOptions);
            }
        }

        protected Stream ConvertToFlowDocument(Stream inStm, DocumentConversion.RequestParameters rp, out FlowDocumentProcessingOptions options)
        {
            Stream mdoc = new MemoryStream();
            bool isHtml = false;
            try
            {
                DocToFlowDocument.ConvertToFlowDocument(inStm, mdoc);
            }
            catch (Exception e)
            {
                // Only the missing-magic-number failure triggers the RTF fallback; any other
                // parser exception is rethrown unchanged.
                if (e.Message.Contains("Magic Number not found"))
                {
                    inStm.Seek(0, SeekOrigin.Begin);
                    if (IsRTF(inStm, true))
                    {
                        RallaRen.RTFToFlowDocument.ConvertToFlowDocument(inStm, mdoc, rp.BaseUri, out isHtml);
                    }
                    else
                    {
                        throw new InvalidInputFormatException("Not a Word 97-2003 file. Only Word 97-2003 and newer are supported.");
                    }
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Rewinds the output whether or not conversion succeeded, so the returned stream
                // is read from its start.
                mdoc.Seek(0, SeekOrigin.Begin);
            }

            // isHtml stays false unless the RTF converter sets it, so binary Word input always
            // gets the word-processing options.
            options = isHtml
                          ? FlowDocumentProcessor.PredefinedProcessingOptions.Html
                          : FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing;

            return mdoc;
        }

        /// <summary>
        /// Reads four bytes and compares them as ASCII with the opening of an RTF header; when
        /// seekBack is set, the stream is moved back four bytes afterwards so the converter sees
        /// the whole input.
        /// </summary>
        private bool IsRTF(Stream inStm, bool seekBack)
        {
            byte[] start = new byte[4];
            inStm.Read(start, 0, 4);
            if (seekBack)
            {
                inStm.Seek(-4, SeekOrigin.Current);
            }
            return System.Text.Encoding.ASCII.GetString(start) == @"{\rt";
        }
    }
}
