using System;

namespace RallaRen.Library.DocumentPreviewGenerator.Exceptions
{
    /// <summary>
    /// A preview could not be generated for a reason other than the conversion itself.
    /// </summary>
    public class PreviewGeneratorException : ApplicationException
    {
        public PreviewGeneratorException(string message) : base(message) { }
    }

    /// <summary>
    /// A preview or processed-document record could not be read or written.
    /// </summary>
    public class DatabaseException : ApplicationException
    {
        public DatabaseException(string message) : base(message) { }
    }
}
