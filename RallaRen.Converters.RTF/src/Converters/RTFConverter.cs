using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;
using Document = RallaRen.DocumentConversion.InMemoryOutput.Document;

namespace RallaRen.Converters
{
    /// <summary>
    /// RTFConverter info class
    /// </summary>
    public static class RTFConverterInfo
    {
        /// <summary>
        /// The type
        /// </summary>
        public static readonly System.Type Type = typeof(RTFConverter);
    }

    /// <summary>
    /// The RTF converter
    /// </summary>
    class RTFConverter : Converter
    {
        /// <summary>
        /// Converts the document to fixed document.
        /// </summary>
        /// <param name="inStm">The in STM.</param>
        /// <param name="rp">The request parameters.</param>
        /// <param name="profile">The source document profile.</param>
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            // The flow-document markup is buffered in memory, then rewound and handed to the
            // layout engine.
            using (var newStm = new MemoryStream())
            {
                bool bIsHTML;
                // The out flag reports whether the input held HTML rather than rich text, which
                // selects the processing options below.
                RTFToFlowDocument.ConvertToFlowDocument(inStm, newStm, rp.BaseUri, out bIsHTML);

                // Must rewind, since the conversion leaves the position at the end of what it
                // wrote.
                newStm.Seek(0, SeekOrigin.Begin);
                var options = (bIsHTML) ? FlowDocumentProcessor.PredefinedProcessingOptions.Html : FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing;

                var converter = new FlowDocumentProcessor();
                // The fixed document is built before the memory stream is disposed at the end of
                // the using block.
                return converter.Convert2FixedDocument(newStm, options);
            }
        }
    }
}
