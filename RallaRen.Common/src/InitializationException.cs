/*
 * Conversion failure raised when the conversion engine cannot be set up; it keeps the cause.
 */
using System;

namespace RallaRen
{
    public class InitializationException : ConversionException
    {
        public InitializationException(Exception e)
            : base("Failed to initialize conversion engine.", e)
        { }
    }
}
