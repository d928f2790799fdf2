namespace RallaRen.Converters
{
	using System;
	using System.IO;
	using RallaRen.DocumentConversion;
	using RallaRen.DocumentConversion.InMemoryOutput;

	/// <summary>
	/// Information about the plain text converter.
	/// </summary>
	public static class PlainTextConverterInfo
	{
		/// <summary>
		/// The type of the plain text converter.
		/// </summary>
		public static readonly Type Type = typeof(PlainTextConverter);
	}

	class PlainTextConverter : Converter
	{
		/// <summary>
		/// Convert the plain text represented by the input stream into a fixed document
		/// </summary>
		/// <param name="inStm">Input Stream, represented by the text file</param>
		/// <param name="rp">Request reference</param>
		/// <param name="profile">Source document profile</param>
		/// <returns>Converted fixed document</returns>
		public override Document ConvertToFixedDocument (Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
		{
			// The flow document is held in memory in full before layout starts.
			Stream intermediateStream = new MemoryStream();
			PlainTextToFlowDocument.ConvertToFlowDocument(inStm, intermediateStream);
			//	Position to the beginning of the intermediate stream containing the workable flowdocument input.
			intermediateStream.Seek(0, System.IO.SeekOrigin.Begin);
			// The writer leaves the stream position at the end, so the seek above is needed for
			// the processor to read from the beginning.
			return new FlowDocumentProcessor().Convert2FixedDocument(intermediateStream, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
		}
	}
}
