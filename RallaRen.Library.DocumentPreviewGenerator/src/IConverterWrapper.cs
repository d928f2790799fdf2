/*
 * Turns an input stream into a ConversionResult as the request parameters direct.
 */
using System.IO;
using RallaRen.DocumentConversion;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public interface IConverterWrapper
    {
        ConversionResult Convert(Stream inputStream, RequestParameters requestParameters);
    }
}
