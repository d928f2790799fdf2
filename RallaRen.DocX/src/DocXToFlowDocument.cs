using System.IO;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// Converts a Word (.docx) package into the flow document that the layout engine reads.
    /// </summary>
    public class DocXToFlowDocument
    {
        public static void ConvertToFlowDocument(Stream inStm, Stream outStm)
        {
            // All Open XML work is serialized under the shared lock.
            lock (GlobalConstants.OpenXmlLock)
            {
                DocXConverterImpl.Convert(inStm, outStm);
            }
        }

        /// <summary>Converts a package already open, such as the one the DOC converter builds in memory.</summary>
        public static void ConvertWordprocessingDocument(DocumentFormat.OpenXml.Packaging.WordprocessingDocument package, Stream outStm)
        {
            lock (GlobalConstants.OpenXmlLock)
            {
                DocXConverterImpl.Convert(package, outStm);
            }
        }
    }
}
