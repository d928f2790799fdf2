/*
 * Maps a one-byte paragraph alignment code to an Open XML Justification element, and runs a
 * WordDocument over an input stream so that it writes its result to an output stream. The two
 * types share no state.
 */
using System.IO;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    internal static class DocToDocxUtil
    {
        /// <summary>
        /// Codes 0 to 4 map to Left, Center, Right, Both and Distribute. Any other byte returns a
        /// Justification whose Val is never set.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Justification GetJustification(byte value)
        {
            DocumentFormat.OpenXml.Wordprocessing.Justification just = new DocumentFormat.OpenXml.Wordprocessing.Justification();
            switch (value)
            {
                case 0x01:
                    just.Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center;
                    break;
                case 0x02:
                    just.Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right;
                    break;
                case 0x00:
                    just.Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Left;
                    break;
                case 0x03:
                    just.Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Both;
                    break;
                case 0x04:
                    just.Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Distribute;
                    break;
            }
            return just;
        }
    }


    public class DocToFlowDocument
    {
        /// <summary>
        /// The document must be built before ParseDoc can be called on it. The same input stream
        /// goes to both the constructor and ParseDoc.
        /// </summary>
        public static void ConvertToFlowDocument(Stream inStm, Stream outStm)
        {
            WordDocument doc = new WordDocument(inStm);
            doc.ParseDoc(inStm, outStm);
        }
    }
}
