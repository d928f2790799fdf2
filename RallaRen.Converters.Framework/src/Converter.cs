/*
 * Base for converters that turn an input stream into a fixed Document; constructing any subclass
 * registers it with the manager under its runtime type.
 */
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    public abstract class Converter
    {
        public Converter()
        {
            ConverterManager.Instance.RegisterConverter(GetType(), this);
        }

        public abstract Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile);
    }
}
