/*
 * Converts an EML stream into an in-memory fixed document. It runs the message through splitting,
 * parsing, part conversion and collection, in that order. EmlConverterInfo exposes the converter's
 * type publicly while the converter class stays internal.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System.IO;

namespace RallaRen.Converters
{
    public static class EmlConverterInfo
    {
        public static readonly System.Type Type = typeof(EmlConverter);
    }

    internal class EmlConverter : Converter
    {
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            EMLDocument document = new EMLDocument(inStm);
            // Splitting must come first, because it builds the tree of parts that parsing and
            // conversion later walk.
            document.Split(profile);
            document.ParseObjects();
            document.ConvertObjectsToInMemoryDocuments(rp);
            return document.GetInMemoryDocument();
        }
    }
}
