using System;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;
using RallaRen.DocumentConversion.InMemoryOutput;


namespace RallaRen.Converters
{
    /// <summary>
    /// Get converter name and type information
    /// </summary>
    public static class PptConverterInfo
    {
        public static readonly Type Type = typeof(PptConverter);
    }

    /// <summary>
    /// ppt converter
    /// </summary>
    internal class PptConverter : Converter
    {
        /// <summary>
        /// Parses the presentation and writes the intermediate layout XML to outStm; rp is not used
        /// here.
        /// </summary>
        private void ConvertToFixedDocument(Stream inStm, Stream outStm, RequestParameters rp)
        {
            PptDocument pptDocument = new PptDocument(inStm);
            // The writer is neither flushed nor disposed here, so the stream holds the XML only if
            // Process flushes it.
            XmlWriter xw = XmlWriter.Create(outStm);
            pptDocument.Process(xw);
        }

        #region FixedDocument
        /// <summary>
        /// Convert a Ppt to a Pdf.
        /// </summary>
        /// <param name="inStm">The doc to be converted.</param>
        /// <param name="rp">Request parameters to be applied to the conversion.</param>
        /// <param name="profile">Profile of the source document.</param>
        /// <returns>Document that contains the render of rgPages created in Process.</returns>
        public override RallaRen.DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(
            System.IO.Stream inStm,
            RequestParameters rp,
            SourceDocumentProfile profile)
        {
            Stream outStm = new MemoryStream();

            ConvertToFixedDocument(inStm, outStm, rp);

            // Rewinds to the start so the builder reads the layout from its first byte.
            outStm.Seek(0, System.IO.SeekOrigin.Begin);
            // Build the in-memory document from the generated layout stream.
            DocumentConversion.DocumentBuilder documentBuilder =
                new DocumentConversion.DocumentBuilder();
            return documentBuilder.CreateInMemoryDocument(outStm);
        }
        #endregion
    }
}
