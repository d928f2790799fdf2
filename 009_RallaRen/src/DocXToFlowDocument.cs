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
    }
}
