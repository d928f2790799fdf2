/*
 * Fault payload sent to clients: it inherits a fresh correlation id and carries a message and
 * stack trace as data members. A null exception yields empty strings for both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SmartPreview.Common.Contracts
{
    [DataContract]
    public class PreviewEx : CorrelationEx
    {
        private const string INNER_EXCEPTION_FORMAT = "Exception:\r\n{0}\r\n----------Inner Exception:\r\n{1}";
        private const string INNER_STACK_FORMAT = "Stack:\r\n{0}\r\n----------\r\nInner stack:\r\n{1}";

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Stack { get; set; }

        public PreviewEx()
        {

        }

        public PreviewEx(Exception ex) : this(ex == null ? string.Empty : ex.Message, ex == null ? string.Empty : ex.StackTrace)
        {
            // Only one level of inner exception is shown, outer first: messages A and B become
            // "Exception:\r\nA\r\n----------Inner Exception:\r\nB".
            if (ex != null && ex.InnerException != null)
            {
                Message = string.Format(INNER_EXCEPTION_FORMAT, ex.Message, ex.InnerException.Message);
                Stack = string.Format(INNER_STACK_FORMAT, ex.StackTrace, ex.InnerException.StackTrace);
            }
        }

        public PreviewEx(string message, string stack)
        {
            this.Message = message;
            this.Stack = stack;
        }
    }
}
