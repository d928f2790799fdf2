/*
 * Exposes the ZipConverter type through a public static field. The converter parses the input
 * stream into a ZipDocument, which then renders a main document plus one attachment per
 * convertible entry.
 */
using System;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen;

namespace RallaRen.Converters
{
    public static class ZipConverterInfo
    {
        public static readonly Type Type = typeof(ZipConverter);
    }

    class ZipConverter : Converter
    {

        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {

            ZipDocument zipDocument = new ZipDocument(inStm, profile);
            return zipDocument.WriteToDocument(rp);
        }
    }
}
