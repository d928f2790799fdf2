/*
 * Hooks around one conversion: a before call with the input, then exactly one success or failure
 * call, after which the listener is disposed.
 */
using System;
using System.IO;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    public interface IConverterListener : IDisposable
    {
        void BeforeConvertToFixedDocument(Stream inputStream, RequestParameters rp, SourceDocumentProfile profile);
        void AfterConvertToFixedDocumentSuccess(Document document);
        void AfterConvertToFixedDocumentFailure(Exception error);
    }
}
