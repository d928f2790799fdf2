using System.Xml.Xsl;
using System.IO;

namespace RallaRen.DocumentConversion
{
    /// <summary>
    /// Entry point for InMemory conversion
    /// </summary>
    public class DocumentFactory
    {
        /// <summary>
        /// Creates an in-memory representation out of stream
        /// </summary>
        public static InMemoryOutput.Document CreateInMemoryDocument(Stream fixedDocumentStream)
        {
            // A new builder is created for every call, so no builder state is shared between
            // documents.
            DocumentBuilder builder = new DocumentBuilder();
            return builder.CreateInMemoryDocument(fixedDocumentStream);
        }
    }
}
