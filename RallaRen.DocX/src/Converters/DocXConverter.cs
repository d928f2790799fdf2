using System;
using System.IO;

using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion;
using DocumentFormat.OpenXml.Packaging;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.Converters
{
    /// <summary>
    /// Gives the converter's type as a public value while the converter class stays internal.
    /// </summary>
    public static class DocXConverterInfo
    {
        public static readonly Type Type = typeof(DocXConverter);
    }

    /// <summary>
    /// Converts Microsoft Word document into a paged format that can then be consumed by the DocumentHost application
    /// for display purposes or by an advanced client for consumption for alternate forms of display purposes.
    /// </summary>
    internal class DocXConverter : Converter
    {
        /// <summary>
        /// Uses the flow document converter to convert the source stream to a paginated output sream.
        /// </summary>
        /// <param name="inStm">Source document stream.</param>
        /// <param name="rp">Request parameters</param>
        /// <param name="profile">Profiling information of the source document</param>
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {

            // The flow document is held fully in memory and rewound before the layout engine reads
            // it from the start.
            Stream flow = new MemoryStream();
            //convert inStm to flow format using open xml api directly
            DocXToFlowDocument.ConvertToFlowDocument(inStm, flow);
            flow.Seek(0, SeekOrigin.Begin);
            //convert the converted doc to fixed fromat
            return new FlowDocumentProcessor().Convert2FixedDocument(flow, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
        }


    }
}
