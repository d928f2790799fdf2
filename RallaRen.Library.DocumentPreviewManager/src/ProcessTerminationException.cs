/*
 * Exception type whose constructors mirror the standard Exception set, plus two overloads that
 * also record an integer process id in Pid.
 */
using System;
using System.Runtime.Serialization;

namespace RallaRen.Library.DocumentPreviewManager
{
    public class ProcessTerminationException : Exception
    {
        public ProcessTerminationException()
        {
        }

        public ProcessTerminationException(string message)
            : base(message)
        {
        }

        public ProcessTerminationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ProcessTerminationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ProcessTerminationException(string message, int pid)
            : base(message)
        {
            Pid = pid;
        }

        public ProcessTerminationException(string message, Exception innerException, int pid)
            : base(message, innerException)
        {
            Pid = pid;
        }

        /// <summary>
        /// Nullable so that instances built by the four constructors without a pid argument leave
        /// it null; it can also be set after construction.
        /// </summary>
        public int? Pid { get; set; }
    }
}
