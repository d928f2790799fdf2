using System;
using System.IO;
using RallaRen;

namespace RallaRen.Converters
{
	public static class HtmlConverterInfo
	{
		public static readonly Type Type = typeof(HtmlConverter);
	}
	/// <summary>
	/// A converter that can be used to convert HTML files to pages.
	/// </summary>
	internal class HtmlConverter : Converter
	{
		/// <summary>
		/// Converts an HTML document, coming in as a stream, to a fixed document.
		/// </summary>
		/// <param name="inStm">The stream where the HTML document is.</param>
		/// <param name="rp">Conversion parameters.</param>
		/// <param name="profile"></param>
		/// <returns>Converted document.</returns>
		public override RallaRen.DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(Stream inStm, RallaRen.DocumentConversion.RequestParameters rp, RallaRen.DocumentConversion.SourceDocumentProfile profile) {
			Stream outStm = new MemoryStream();
			HtmlToFlowDocument.ConvertToFlowDocument(inStm, outStm, rp.BaseUri);
			// The flow document is rewound so the processor can read it from the start.
			outStm.Seek(0, SeekOrigin.Begin);

			// MinimizeBoundingBox picks the snippet profile rather than the full-page HTML
			// profile.
			return new FlowDocumentProcessor().Convert2FixedDocument(outStm, rp.SettingsScope.MinimizeBoundingBox
				? FlowDocumentProcessor.PredefinedProcessingOptions.HtmlSnippet
				: FlowDocumentProcessor.PredefinedProcessingOptions.Html);
		}
        
	}
}
