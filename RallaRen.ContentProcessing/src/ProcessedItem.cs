using System;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// The answer of a content processing service: the item plus its logs and error code.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public class ProcessedItem : Item
    {
        [DataMember]
        public LogEntry[] Logs { get; set; }

        [DataMember(Name = "ErrorCode", IsRequired = false)]
        public int ErrorCode { get; set; }
    }
}
