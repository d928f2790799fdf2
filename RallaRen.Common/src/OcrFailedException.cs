/*
 * Reports a failed OCR step and prefixes the given reason.
 */
using System;

namespace RallaRen
{
    public class OcrFailedException : ApplicationException
    {
        public OcrFailedException(string message)
            : base( $"OCR process failed: {message}")
        { }
    }
}
