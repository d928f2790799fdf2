/*
 * Turns one loaded source image into one or more page preview entries.
 */
using System.Collections.Generic;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    internal interface IImageDataExtractor
    {
        IEnumerable<ImagePreviewData> ExtractImageData(RequestParameters rp, SourceDocumentProfile profile);
    }
}
