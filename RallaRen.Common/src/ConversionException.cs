/*
 * Abstract base for conversion failures. Every message begins with "Conversion failed: ", and the
 * exception can carry the profile of the source document.
 */
using System;

using RallaRen.DocumentConversion;


namespace RallaRen
{
    public abstract class ConversionException : ApplicationException
    {
        /// <summary>
        /// A null inner exception is allowed here and gives "Unknown error." as the message tail.
        /// </summary>
        public ConversionException(Exception innerException)
            : base("Conversion failed: " + ((innerException != null) ? innerException.Message : "Unknown error."), innerException)
        { }

        public ConversionException(string message, Exception innerException)
            : base("Conversion failed: " + message, innerException)
        { }

        /// <summary>
        /// Neither constructor sets this, so callers fill it in after construction.
        /// </summary>
        public SourceDocumentProfile SourceDocumentProfile { get; set; }
    }
}
