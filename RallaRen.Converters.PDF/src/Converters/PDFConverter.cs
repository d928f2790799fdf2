using System;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.Converters
{
    /// <summary>
    /// Registration information for the PDF converter.
    /// </summary>
    public static class PDFConverterInfo
    {
        /// <summary>
        /// This is here to register which type will be handling conversions for this converter.
        /// </summary>
        public static readonly Type Type = typeof(PDFConverter);
    }

    /// <summary>
    /// Converts PDF documents to fixed documents.
    /// </summary>
    internal class PDFConverter : Converter
    {
        #region Public Functions

        /// <summary>
        /// Converts the specified stream to a FixedDocument .
        /// </summary>
        /// <param name="inStm">Stream to convert.</param>
        /// <param name="rp">Request parameters.</param>
        /// <param name="profile">Source document profile.</param>
        /// <returns>Output document.</returns>
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            // The whole PDF is read before processing starts, so a parse failure throws before any
            // output is produced.
            var pdfproc = CreatePDFProcessor(inStm, rp.SettingsScope);
            return pdfproc.Process(profile);
        }
        #endregion

        #region Helpers

        private PDFProcessor CreatePDFProcessor(Stream inStm, SettingsScope ss)
        {
            PDFReader reader = new PDFReader(inStm);
            // ReadPdf must run before Document is read, or the processor receives an unpopulated
            // document.
            reader.ReadPdf();
            return new PDFProcessor(reader.Document, ss);
        }
        #endregion               
    }
}
