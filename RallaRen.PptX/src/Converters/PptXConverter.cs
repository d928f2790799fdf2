/*
 * Runs a PPTX conversion for the converter framework. The public override makes a memory stream,
 * the private helper hands input and output to PptXConverterImpl, and the stream is then rewound
 * and wrapped as an in-memory document.
 */
using System.IO;


using System.Text;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;

namespace RallaRen.Converters
{
	public static class PptXConverterInfo
	{
		public static readonly System.Type Type = typeof(PptXConverter);
	}

	class PptXConverter : Converter
	{
		private void ConvertToFixedDocument(Stream inStm, Stream outStm, RequestParameters rp)
		{
			PptXConverterImpl.Convert(inStm, outStm, rp);
		}
		public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
		{

			Stream outStm = new MemoryStream();

			ConvertToFixedDocument(inStm, outStm, rp);

			// Rewinds the stream because the conversion leaves its position at the end, and the
			// builder must read from the start.
			outStm.Seek(0, SeekOrigin.Begin);
			return new DocumentBuilder().CreateInMemoryDocument(outStm);
		}
	}
}
