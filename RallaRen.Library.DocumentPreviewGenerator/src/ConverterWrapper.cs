/*
 * Exposes the static ConversionEngine.ConvertDocument call through IConverterWrapper, always
 * passing null as its third argument.
 */
using RallaRen.DocumentConversion;
using IConverterWrapper = RallaRen.Library.DocumentPreviewGenerator.IConverterWrapper;
using System.IO;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public class ConverterWrapper : IConverterWrapper
    {
        public ConversionResult Convert(Stream inputStream, RequestParameters requestParameters)
        {
            return ConversionEngine.ConvertDocument(inputStream, requestParameters, null);
        }
        
    }
}
