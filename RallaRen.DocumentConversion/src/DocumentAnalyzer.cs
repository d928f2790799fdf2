/*
 * Builds a small metric for a file stream: its file name and its size in whole kilobytes. A
 * private helper counts slides for Ppt and PptX input and returns 0 for every other format.
 */
using System.IO;
using System.Linq;

namespace RallaRen.DocumentConversion
{
    public static class DocumentAnalyzer
    {
        public static InputFileMetric ExtractDocumentProfile(Stream inStm)
        {
            // Integer division truncates: 1,500 bytes give 1, and anything under 1,024 bytes gives
            // 0.
            var inputSize = inStm.Length / 1024;
        

            // The stream must be a FileStream; any other type throws InvalidCastException.
            return new InputFileMetric(((FileStream)inStm).Name, inputSize);
        }

        private static int GetPageCount(Stream inStm, InputFormat format)
        {
            int pageCount = 0;
            switch (format)
            {
                case InputFormat.Ppt:
                    {
                        var ppt = new RallaRen.PowerpointDocument(new CompoundFileReader(inStm));
                        pageCount = ppt.GetSlideRecords().Count;
                        break;
                    }
                case InputFormat.PptX:
                    {
                        DocumentFormat.OpenXml.Packaging.PresentationDocument presentationDocument 
                            = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(inStm, false);
                        // The PptX package is opened read-only, and its slide parts are counted.
                        pageCount = presentationDocument.PresentationPart.SlideParts.Count();
                        break;
                    }
            }
            return pageCount;
        }
    }
}
