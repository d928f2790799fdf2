/*
 * Classifies a PDF's text encoding; NotPdf, at -1, marks non-PDF input.
 */
using System.Web;

namespace RallaRen.Library.HitHighlighting
{
    internal enum PdfEncodingFormat
    {
        NotPdf = -1,
        Standard,
        Utf8Encoded,
        Letter,
        NoText
    }
}
